/*
 * Parses the command line and routes it to a chip-specific firmware routine. The chip name in
 * args[1] is upper-cased and looked up in SelectVendors to get a handler-group key. That group's
 * Version or Update entry in Commands is then invoked with the full argument array. The handler's
 * integer result, or a fixed code for unsupported chips, help requests and exceptions, is stored
 * in the static returnCode, which Main turns into the process exit code. Any exception during
 * dispatch is logged and reported as ArgumnetsMismatch together with the usage text.
 */
using IspAT32F415;
using IspDMC;
using IspDisplayLink;
using IspGenesys;
using IspRealtek;
using IspRealtekMst;
using IspVia;
using Welberex.Vmm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLin
{
    /// <summary>
    /// All members are static, and dispatch goes through the two tables declared next.
    /// SelectVendors maps an upper-cased chip name to a group key, and several chips can share one
    /// group: GL3523 and GL3590 both give GL_HUB. Commands maps each group key to a Version and an
    /// Update handler. Both dictionaries use the default case-sensitive string comparer. Adding a
    /// chip therefore needs an all-upper-case SelectVendors key whose value exactly matches a
    /// Commands key, including case, as with DisplayLink.
    /// </summary>
    public class UpdateCmd
    {
        /// <summary>
        /// Just compare two chip choose to avoid choosing wrong chip and failing.
        /// </summary>
        static readonly Dictionary<string, string> SelectVendors = new Dictionary<string, string> 
        {
            { "VL822-Q7T",           "VIA_HUB"    },     { "VL817-Q7",          "VIA_HUB"    },
            { "VL105_VIA",           "VIA_VIA_PD" },
            // Usb Hub Via696
            { "VL822-Q7_OLD",        "VIA_HUB_OLD" },
            { "VL822-Q7T_OLD",       "VIA_HUB_OLD" },     { "VL817-Q7_OLD",      "VIA_HUB_OLD" },
            { "VL211-Q4_OLD",        "VIA_HUB_OLD" },
            // Usb PD Via2010
            { "VL105-Q6_VIA_OLD",    "VIA_VIA_PD_OLD" },  { "VL105_VIA_OLD",    "VIA_VIA_PD_OLD" },
            // Collection F/W
            { "COLLECTION_VIA",      "COLLECTION_VIA" },

            { "DL6950",              "DisplayLink" },
            { "AT32F415",            "AT32" },
            { "AT32F415KBU7-4",      "AT32_1" },
            { "CYPD3125",            "CCG3" },

            { "CYPD4236_AT32",       "AT32_CY_PD" },
            { "CYPD4236_AT32_1",     "AT32_1_CY_PD" },

            { "CYPD4236_CY",         "CCG3_CY_PD" },

            { "GL3523",              "GL_HUB" },          { "GL3590",            "GL_HUB" },
            { "TPS65987D_GL",        "GL_TI_PD" },

            { "RTS5411T",            "RTK_HUB" },         { "RTS5429E",          "RTK_HUB" },
            { "RTS5423",             "RTK_HUB" },
            { "RTS5452E_RTK",        "RTK_PD" },

            { "RTD2143_RTK",         "RTK_MST" },
            { "RTD2143_VIA",         "RTK_MST_VIA" },

            { "RTD2188_AT32_1",      "AT32_1_MST" },

            { "VMM5320_RTK",         "WELBEREX_MST" }
        };

        /// <summary>
        /// Command process parameter mappping to method execution
        /// </summary>
        private readonly static Dictionary<string, Dictionary<Command, CommandDetails>> Commands = new Dictionary<string, Dictionary<Command, CommandDetails>>
        {
            // Usb Hub Via696
            { "VIA_HUB", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspViaProcess().ReadHubVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspViaProcess().UpdateHubStart(args); } } }
                } },
            // Usb Hub Via696 Old with AT32
            { "VIA_HUB_OLD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspViaOldProcess().ReadHubVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspViaOldProcess().UpdateHubStart(args); } } }
                } },
            // Usb PD Via2010 Old with AT32
            { "VIA_VIA_PD_OLD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspViaOldProcess().ReadPdVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspViaOldProcess().UpdatePdStart(args); } } }
                } },
            { "COLLECTION_VIA", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspViaCollectionProcess().ReadHubVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspViaCollectionProcess().UpdateHubStart(args); } } },
                } },
            // Dock            
            { "DisplayLink", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspDisplayLinkProcess().ReadVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspDisplayLinkProcess().UpdateStart(args); } } }
                } },
            // MCU 1
            { "AT32", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspAT32F415Process().ReadMcuVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspAT32F415Process().UpdateMcuStart(args); } } }
                } },
            // MCU 2
            { "AT32_1", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspAT32F415_1_Process().ReadMcuVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspAT32F415_1_Process().UpdateMcuStart(args); } } }
                } },
            { "AT32_CY_PD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspAT32F415Process().ReadPdVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspAT32F415Process().UpdatePdStart(args); } } }
                } },
            { "AT32_1_CY_PD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspAT32F415_1_Process().ReadPdVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspAT32F415_1_Process().UpdatePdStart(args); } } }
                } },
            // MST AT32
            { "AT32_1_MST", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspAT32F415_1_Process().ReadMstVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspAT32F415_1_Process().UpdateMstStart(args); } } }
                } },
            // Genesys Hub
            { "GL_HUB", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspGenesysProcess().ReadHubVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspGenesysProcess().UpdateHubStart(args); } } }
                } },
            { "GL_TI_PD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspGenesysProcess().ReadPdVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspGenesysProcess().UpdatePdStart(args); } } }
                } },
            { "CCG3", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspCyProcess().ReadDmcVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspCyProcess().UpdateDmcStart(args); } } }
                } },
            { "CCG3_CY_PD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspCyProcess().ReadCCG4VersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspCyProcess().UpdatePdStart(args); } } }
                } },
            // Realtek Hub
            { "RTK_HUB", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspRealtekProcess().ReadHubVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspRealtekProcess().UpdateHubStart(args); } } }
                } },
            // Realtek
            { "RTK_PD", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspRealtekProcess().ReadPdVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspRealtekProcess().UpdatePdStart(args); } } }
                } },
            // Realtek MST
            { "RTK_MST", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspRealtekMstProcess().ReadMstVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspRealtekMstProcess().UpdateMstStart(args); } } }
                } },
            // Realtek MST
            { "RTK_MST_VIA", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => {return new IspRealtekMstWithViaProcess().ReadMstVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => {return new IspRealtekMstWithViaProcess().UpdateMstStart(args); } } }
                } },
            // Welberex MST
            { "WELBEREX_MST", new Dictionary<Command, CommandDetails>{
                { Command.Version, new CommandDetails{ Handler = args => { return new IspWelberexWithRtkProcess().ReadMstVersionStart(args); } } },
                { Command.Update, new CommandDetails{ Handler = args => { return new IspWelberexWithRtkProcess().UpdateMstStart(args); } } }
                } }
        };

        /// <summary>
        /// Holds the result of the last CheckArgument call and is shared with Main, which passes it
        /// to Environment.Exit. Every path through CheckArgument assigns it. A handler's int is
        /// cast without checking, so a number that is not a named ReturnCode member is kept as is
        /// and becomes the exit code unchanged.
        /// </summary>
        public static ReturnCode returnCode;

        /// <summary>
        /// UpdateCmd paramter
        /// </summary>
        public enum Command
        {
            None,
            /// <summary>
            /// Version selects the read-version handler and Update selects the flashing handler;
            /// these are the two keys that every Commands group defines.
            /// </summary>
            Version,
            Update
        }

        /// <summary>
        /// Wraps the handler delegate. The handler receives the same args array CheckArgument got,
        /// with the switch still at index 0 and the chip name at index 1.
        /// </summary>
        private class CommandDetails
        {
            /// <summary>
            /// Returns an int that CheckArgument casts to ReturnCode.
            /// </summary>
            public Func<string[], int> Handler { get; set; }
        }

        /// <summary>
        /// Command Help
        /// </summary>
        public static void help()
        {
            // Writes only to the Console and changes no state, whereas the banner and results go
            // through DebugMessage.DebugMsg.
            Console.WriteLine("Usage:");
            Console.WriteLine("LanmeLin [command] [Chip Select] [VID] [PID]");
            Console.WriteLine("LanmeLin [command] [Chip Select] [VID] [PID] [Layer (option)] [image file]");
            Console.WriteLine("LanmeLin [command] [Chip Select] [VID] [PID] [HuB image file] [PD image (option)] [MemoryShare (option)] for Via only");
            Console.WriteLine();

            // None of the VID, PID, Layer, image or MemoryShare values are checked in this class;
            // they reach the handler only as entries of args.
            Console.WriteLine("<Chip select> select needs to update chip model.");
            Console.WriteLine("<VID> USB Vender ID. The value is Hex");
            Console.WriteLine("<PID> USB Product ID. The value is Hex");
            Console.WriteLine("<Layer (option)> USB Hub Tier, Example: T1, T2, T3 etc...");
            Console.WriteLine("<image file> select needs to update image file.");
            Console.WriteLine("<MemoryShare> if chip has shares memory to others chip that need set to 1.");
            Console.WriteLine();

            Console.WriteLine("commands");
            Console.WriteLine("-h, --help");
            Console.WriteLine("     List all commands.");
            Console.WriteLine("-v, --version <Chip Select> <VID> <PID>");
            Console.WriteLine("     Get Firmware version process.");
            Console.WriteLine("-u, --update <Chip Select> <VID> <PID> [Layer (option)] <image file>");
            Console.WriteLine("     Chips update FW process. Chips types are usb hub need pull in Layer value, if not ignore Layer parameter");
            Console.WriteLine("-u, --update <Chip Select> <VID> <PID> [HuB image file] [PD image] [MemoryShare]");
            Console.WriteLine("     This usage is for via only");
            Console.WriteLine();
        }

        /// <summary>
        /// Find parameter of command process match from UpdateCmd Array class
        /// </summary>
        /// <param name="args"></param>
        public static void CheckArgument(string[] args)
        {
            DebugMessage.DebugMsg.IsCheckDebug();
            DebugMessage.DebugMsg.WriteLine("Argument = ", args);

            try
            {
                // Main exits before calling this with an empty array, so the else branch matters
                // only for other callers.
                if (args.Any())
                {
                    // The switch is lower-cased, so -V or --VERSION are also accepted; any
                    // unrecognised text falls to default.
                    switch (args[0].ToLower())
                    {
                        case "--version":
                        case "-v":
                            // args[1] is read without a length check, so a lone -v throws
                            // IndexOutOfRangeException, which the catch turns into
                            // ArgumnetsMismatch. The chip name is upper-cased to match
                            // SelectVendors keys; for example, vl817-q7 becomes VL817-Q7 and maps
                            // to VIA_HUB.
                            if (SelectVendors.TryGetValue(args[1].ToUpper(), out string command))
                            {
                                // Two-level lookup: GL3590 gives GL_HUB, whose Version handler
                                // runs a new IspGenesysProcess().ReadHubVersionStart(args), and
                                // its int becomes returnCode.
                                returnCode = (ReturnCode)Commands[command][Command.Version].Handler(args);
                            }
                            else
                            {
                                // A chip missing from SelectVendors is reported here, but a value
                                // present in SelectVendors with no key in Commands (such as
                                // "VIA_VIA_PD") throws KeyNotFoundException and ends as
                                // ArgumnetsMismatch instead.
                                returnCode = ReturnCode.ChipNotSupport;
                                // Usage is printed even for an unsupported chip, so the argument
                                // layout is shown alongside the ChipNotSupport result.
                                UpdateCmd.help();
                            }

                            break;
                        case "--update":
                        case "-u":
                            // Mirrors the version branch, with the same upper-casing and the same
                            // behaviour when args[1] is missing, but runs the Update handler; for
                            // example, RTS5423 goes to RTK_HUB and
                            // IspRealtekProcess().UpdateHubStart(args).
                            if (SelectVendors.TryGetValue(args[1].ToUpper(), out command))
                            {
                                returnCode = (ReturnCode)Commands[command][Command.Update].Handler(args);
                            }
                            else
                            {
                                returnCode = ReturnCode.ChipNotSupport;
                                UpdateCmd.help();
                            }

                            break;
                        case "--help":
                        case "-h":
                        // A bare question mark is accepted as a help request too.
                        case "?":
                            returnCode = ReturnCode.Help;
                            UpdateCmd.help();
                            break;
                        default:
                            // An unknown switch is not reported as an error; it yields Help,
                            // exactly like -h.
                            returnCode = ReturnCode.Help;
                            UpdateCmd.help();
                            break;

                    }
                }
                else
                {
                    // NotAnyArgument here matches the code Main uses for an empty array.
                    returnCode = ReturnCode.NotAnyArgument;
                    UpdateCmd.help();
                }

                // Covers a handler that itself returns ArgumnetsMismatch, so the usage text
                // appears just as it does when dispatch throws.
                if (returnCode == ReturnCode.ArgumnetsMismatch)
                {
                    UpdateCmd.help();
                }

            }
            catch(Exception e)
            {
                // Exceptions from indexing args, from a missing Commands group or from inside a
                // handler are all logged in full and then collapsed into ArgumnetsMismatch, so the
                // exit code alone cannot tell them apart.
                DebugMessage.DebugMsg.WriteLine(e.ToString());
                returnCode = ReturnCode.ArgumnetsMismatch;
                UpdateCmd.help();
            }

            // Logs the result name and its value as at least two hex digits, so a value of 10
            // prints 0x0A. For an undefined value cast from a handler, Enum.ToString prints the
            // number in the name position as well.
            DebugMessage.DebugMsg.WriteLine(string.Format("Result={0}, ReturnCode=0x{1:X2}", returnCode.ToString(), (int)returnCode));
        }
    }
}
