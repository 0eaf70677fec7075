/*
 * Exit codes; 0 to 4 match IspViaProcess's Status, and 5 to 7 add further outcomes.
 */
namespace LanmeLin
{
    public enum ReturnCode
    {
        Success = 0,
        Fail = 1,
        Timeout = 2,
        DeviceNotFound = 3,
        ArgumnetsMismatch = 4,
        ChipNotSupport = 5,
        Help = 6,
        NotAnyArgument = 7,
    }


}
