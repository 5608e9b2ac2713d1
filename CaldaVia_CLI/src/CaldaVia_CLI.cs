/*
 * Runs a command-line tool that takes one operation name plus option flags and drives a card
 * printer and a contactless encoder through a CaldaViaMaster instance. Main moves the working
 * directory to the executable's folder, removes any old ./data/uid.dat, fills the static option
 * properties from the command line and then dispatches the operation while the master is alive.
 * Feed, eject, getid and encode validate their required options and forward to the master. The
 * list operations print device names and write them to files under ./data. The chosen status or
 * error code becomes the process exit code.
 */
#define LOGFILE
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using CaldaVia;
using Utility.CommandLine;

namespace CaldaVia_CLI;

internal static class Program
{
    /// <summary>
    /// Created and disposed by the using block in Main, so the null-forgiving accesses below hold
    /// only while ProcessArguments runs inside it.
    /// </summary>
    private static CaldaViaMaster? _master;

    private const string OP_FEED = "feed";
    private const string OP_EJECT = "eject";
    private const string OP_GETID = "getid";
    private const string OP_ENCODE = "encode";
    private const string OP_LIST_PRINTERS = "listprinters";
    private const string OP_LIST_ENCODERS = "listencoders";
    /// <summary>
    /// Relative to the working directory, which Main sets to the executable's folder before
    /// anything reads or writes these files.
    /// </summary>
    private const string ALL_ENCODERS_DAT = "./data/encoders.dat";
    private const string ALL_PRINTERS_DAT = "./data/printers.dat";
    /// <summary>
    /// Default encoder timeout, which the usage text describes in seconds; Main applies it whenever
    /// the parsed Timeout is zero or negative.
    /// </summary>
    private const int TIMEOUT = 8;

    /// <summary>
    /// Filled by Arguments.Populate with the positional words; ProcessArguments reads the operation
    /// from index 1.
    /// </summary>
    [Operands] private static string[] Operands { get; set; } = null!;

    [Argument('s', "sim", "Simulate the printer")]
    private static bool SimPrinter { get; set; }

    [Argument('w', "wait", "Wait for keypress at end")]
    private static bool Wait { get; set; }

    [Argument('t', "timeout", "Set timeout for encoder")]
    private static int Timeout { get; set; }

    [Argument('u', "uid", "Set UID for encode operation")]
    private static string Uid { get; set; } = null!;

    [Argument('p', "printer", "Set the printer")]
    private static string Printer { get; set; } = null!;

    [Argument('e', "encoder", "Set the encoder")]
    private static string Encoder { get; set; } = null!;

    [Argument('a', "keya", "Set the A key")]
    private static string KeyA { get; set; } = null!;

    [Argument('b', "keyb", "Set the B key")]
    private static string KeyB { get; set; } = null!;

    [Argument('h', "help", "Show this help")]
    private static bool Help { get; set; }

    private static void Main(string[] args)
    {
        // log all unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionLogger;

        // Setting the current directory here makes every relative ./data path resolve next to the
        // executable rather than wherever the tool was launched from.
        var exeFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
        if (exeFolder is not null)
            Directory.SetCurrentDirectory(exeFolder);

        // Removes a UID file left over from an earlier run before any operation starts.
        if (File.Exists("./data/uid.dat"))
        {
            Logger.Info("Deleting existing UID.dat");
            File.Delete("./data/uid.dat");
        }

        try
        {
            // parse the command-line arguments and populate the argument properties
            Arguments.Populate();
        }
        catch (ArgumentException e)
        {
            Logger.Error(e.Message);
            // A parse failure exits with 1, which is distinct from the StatusCode and ErrorCode
            // values returned later.
            Environment.ExitCode = 1;
            return;
        }

        // For example, omitting -t leaves Timeout at 0, so it becomes 8; -t 6 keeps 6.
        if (Timeout <= 0)
            Timeout = TIMEOUT;

        // ExitCode is assigned before the master is disposed at the end of the using statement,
        // and the optional key wait runs only after disposal.
        using (_master = new CaldaViaMaster())
            Environment.ExitCode = ProcessArguments();

        if (Wait)
        {
            Console.WriteLine("Press any key to continue ...");
            Console.ReadKey();
        }
    }


    private static int ProcessArguments()
    {
        // With one operand or fewer there is no operation word at index 1, so usage is printed and
        // the exit code is 0; --help does the same even when an operation is present.
        if (Operands.Length <= 1 || Help)
        {
            PrintUsage();

            return 0;
        }

        // Three or more operands are rejected with InvalidArgument, which gives exit code 65.
        if (Operands.Length != 2)
        {
            Console.WriteLine("More than one operand supplied.");

            return (int) StatusCode.InvalidArgument;
        }

        return ProcessOperation(Operands[1]);
    }

    /// <summary>
    /// Each device operation checks its required options in a fixed order and stops at the first
    /// one missing. It logs it, passes error 100 to ErrorHandler and returns MissingArgument, which
    /// is 66. Any non-success ErrorCode from the master is cast to int and becomes the exit code
    /// unchanged. Success falls through to 0.
    /// </summary>
    private static int ProcessOperation(string operand)
    {
        switch (operand)
        {
            case OP_FEED:
                Logger.Info($"FeedCard Operand found");
                if (string.IsNullOrWhiteSpace(Printer))
                {
                    Logger.Error("Missing Argument (Printer).");

                    ErrorHandler.WriteError(100, "Missing Argument (Printer).");
                    return (int) StatusCode.MissingArgument;
                }

                // r is declared here and reused by the later cases, since all cases share one
                // switch scope.
                var r = _master!.FeedCard(Printer, SimPrinter);
                if (r != ErrorCode.Success)
                    return (int) r;
                break;
            case OP_EJECT:

                Logger.Info($"EjectCard Operand found");
                if (string.IsNullOrWhiteSpace(Printer))
                {
                    Logger.Error("Missing Argument (Printer).");

                    ErrorHandler.WriteError(100, "Missing Argument (Printer).");
                    return (int) StatusCode.MissingArgument;
                }

                r = _master!.EjectCard(Printer, SimPrinter);
                if (r != ErrorCode.Success)
                    return (int) r;
                break;
            case OP_GETID:

                Logger.Info($"GetId Operand found");
                if (string.IsNullOrWhiteSpace(Encoder))
                {
                    Logger.Error("Missing Argument (Encoder).");

                    ErrorHandler.WriteError(100, "Missing Argument (Encoder).");
                    return (int) StatusCode.MissingArgument;
                }

                // The usage text says getid writes the UID to ./data/uid.dat, the file Main
                // deletes at startup.
                r = _master!.GetUid(Encoder, Timeout);
                if (r != ErrorCode.Success)
                    return (int) r;
                break;
            case OP_ENCODE:

                Logger.Info($"Encode Operand found");
                if (string.IsNullOrWhiteSpace(Printer))
                {
                    Logger.Error("Missing Argument (Printer).");

                    ErrorHandler.WriteError(100, "Missing Argument (Printer).");
                    return (int) StatusCode.MissingArgument;
                }

                if (string.IsNullOrWhiteSpace(Encoder))
                {
                    Logger.Error("Missing Argument (Encoder).");

                    ErrorHandler.WriteError(100, "Missing Argument (Encoder).");
                    return (int) StatusCode.MissingArgument;
                }

                if (string.IsNullOrWhiteSpace(Uid))
                {
                    Logger.Error("Missing Argument (Uid).");

                    ErrorHandler.WriteError(100, "Missing Argument (Uid).");
                    return (int) StatusCode.MissingArgument;
                }

                if (string.IsNullOrWhiteSpace(KeyA))
                {
                    Logger.Error("Missing Argument (KeyA).");

                    ErrorHandler.WriteError(100, "Missing Argument (KeyA).");
                    return (int) StatusCode.MissingArgument;
                }

                // KeyB goes through without the emptiness check applied to the other four values,
                // and SimPrinter applies here just as it does for feed and eject.
                r = _master!.Encode(Printer, Encoder, KeyA, KeyB, Timeout, Uid, SimPrinter);
                if (r != ErrorCode.Success)
                    return (int) r;
                break;

            case OP_LIST_ENCODERS:
                Logger.Info($"ListEncoders Operand found");
                // The list operations always return 0, even when writing their file fails.
                ListEncoders();
                break;

            case OP_LIST_PRINTERS:
                Logger.Info($"ListPrinters Operand found");
                ListPrinters();
                break;

            default:
                Logger.Error("Unknown operand: " + operand);
                Console.WriteLine("Unknown operand: " + operand);
                return (int) StatusCode.InvalidArgument;
        }

        return 0;                                                                                                       // no errors occurred
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Following CLI arguments are defined:");
        Console.WriteLine();
        Console.WriteLine("Operands:");
        Console.WriteLine(" - feed         : Feeds a card to the contactless encoding position of the defined printer");
        Console.WriteLine(" - eject        : Ejects a card from the defined printer");
        Console.WriteLine(" - getid        : Writes the current UID of the present card to data /uid.dat");
        Console.WriteLine(" - encode       : Feeds  and encodes a card via the defined printer");
        Console.WriteLine(
            " - listprinters : Lists  all known printers to data /printers.dat");
        Console.WriteLine(" - listencoders : Lists  all known PCSC compliant encoders to data /encoders.dat");
        Console.WriteLine();
        Console.WriteLine("Arguments:");
        Console.WriteLine(" -s --sim       : Simulates all printer commands");
        Console.WriteLine(" -w --wait      : Wait for key press event at program end");
        // The default shown comes from TIMEOUT, so the text follows that constant.
        Console.WriteLine(" -t --timeout   : Sets the timeout for the encoder in seconds (default" + TIMEOUT + ")");
        Console.WriteLine(" -u --uid       : Sets the expected UID (encode)");
        Console.WriteLine(" -p --printer   : Sets the printer  to use (feed, eject and encode)");
        Console.WriteLine(" -e --encoder   : Sets the PCSC encoder to use (encode, getid)");
        Console.WriteLine(" -a --keya      : Sets the 'key A' (encode)");
        Console.WriteLine(" -b --keyb      : Sets the 'keyB' (encode)");
        Console.WriteLine();
        Console.WriteLine("Examples:");
        Console.WriteLine(" CaldaVia_CLI.exe feed -p 'Printer1'");
        Console.WriteLine(
            " CaldaVia_CLI.exe encode --printer 'Printer2' -t 6 -e 'Encoder2' -a 'ABCDEFG' --wait");
        Console.WriteLine(" CaldaVia_CLI.exe getid --encoder 'Encoder3'");
    }

    /// <summary>
    /// Takes the reader names from the master, prints them, then overwrites encoders.dat with one
    /// name per line.
    /// </summary>
    private static void ListEncoders()
    {
        var readers = _master!.GetEncoderNames();

        Console.WriteLine("Installed readers:");
        foreach (var reader in readers)
            Console.WriteLine(" - " + reader);

        Console.WriteLine();
        Console.WriteLine("Writing all readers to file.");

        try
        {
            File.WriteAllLines(ALL_ENCODERS_DAT, readers);
        }
        catch (Exception e)
        {
            // A write failure, such as a missing data folder, is only printed to the console; it
            // is neither logged nor reflected in the exit code.
            Console.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// Does the same for the system's installed printers, whose names come from PrinterSettings
    /// rather than from the master.
    /// </summary>
    private static void ListPrinters()
    {
        var printers = PrinterSettings.InstalledPrinters.ToArray();

        Console.WriteLine("Installed printers:");
        foreach (var printer in printers)
            Console.WriteLine(" - " + printer);

        Console.WriteLine();
        Console.WriteLine("Writing all printers to file.");

        try
        {
            File.WriteAllLines(ALL_PRINTERS_DAT, printers);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// Records only the exception message; the handler does not stop the runtime from terminating
    /// afterwards.
    /// </summary>
    static void UnhandledExceptionLogger(object sender, UnhandledExceptionEventArgs args)
    {
        // The cast assumes ExceptionObject is an Exception.
        Logger.Error(((Exception) args.ExceptionObject).Message);
    }
}

/// <summary>
/// Exit codes owned by the tool: 0x41 is 65, 0x42 is 66 and 0xff is 255. These share the exit-code
/// space with ErrorCode values returned by the master.
/// </summary>
public enum StatusCode
{
    InvalidArgument = 0x41,
    MissingArgument = 0x42,
    ProcessError = 0xff
}
