// Stand-in for the card-printer library (libCardPrinter) and the card printer behind it, which cannot be
// had here: only what CaldaViaMaster uses. A printer connects when its name is one of the installed
// printers (the list that listprinters writes); moving and ejecting a card succeed and are logged.
using System;
using System.Drawing.Printing;
using System.Linq;
using libCardPrinter.Interfaces;

namespace libCardPrinter
{
    public enum PrinterStatus { Unknown, Ready, Offline, NotAvailable }

    public enum MoveDestination { PrintPos }

    public enum EjectDestination { Eject }

    public static class PrinterManager
    {
        public static ICardPrinter Connect(string name)
        {
#pragma warning disable CA1416
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(name))
#pragma warning restore CA1416
                throw new NotSupportedException($"Printer <{name}> is not installed.");
            return new CardPrinter(name);
        }
    }

    internal class CardPrinter : ICardPrinter
    {
        public CardPrinter(string name) => Name = name;

        public string Name { get; }

        public bool IsConnected { get; private set; } = true;

        public PrinterStatus Status => IsConnected ? PrinterStatus.Ready : PrinterStatus.NotAvailable;

        public bool MoveCard(MoveDestination destination) => Log($"card moved to {destination}");

        public bool EjectCard(EjectDestination destination) => Log($"card ejected ({destination})");

        public bool Disconnect()
        {
            Log("disconnected");
            IsConnected = false;
            return true;
        }

        private bool Log(string action)
        {
            if (!IsConnected) return false;
            Console.WriteLine($"[CardPrinter stand-in] {Name}: {action}");
            return true;
        }
    }
}

namespace libCardPrinter.Interfaces
{
    public interface ICardPrinter
    {
        string Name { get; }
        bool IsConnected { get; }
        PrinterStatus Status { get; }
        bool MoveCard(MoveDestination destination);
        bool EjectCard(EjectDestination destination);
        bool Disconnect();
    }
}
