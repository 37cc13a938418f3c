using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Integration.Printing
{
    /// <summary>
    /// Šteje fizične tiskalnike – več vnosov za isto napravo šteje kot en tiskalnik.
    /// </summary>
    public static class PrinterQuota
    {
        public static int PhysicalCount(PrintingSettingsDto s)
        {
            // Preview-only settings use no physical printers. Entries that resolve to the same
            // endpoint key, case-insensitively, count once. For example, two entries at one host
            // and port count as 1.
            return s.PreviewOnly ? 0 : s.Printers.Select(EndpointOf).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }
        private static string EndpointOf(PrinterDefinitionDto printer)
        {
            // Keys carry a per-transport prefix and trimmed names, so the same name under
            // different transports stays distinct, while surrounding spaces do not create a new
            // device.
            return printer.Transport switch
            {
                PrinterTransportKind.WindowsPrinter => $"WIN\u241d{(printer.WindowsPrinterName ?? printer.Name).Trim()}",
                PrinterTransportKind.Tcp => $"{(printer.Host ?? "Unknown host").Trim()}|{printer.Port}",
                PrinterTransportKind.Serial => "COM\u241d" + (printer.PortName ?? printer.Name).Trim(),
                _ => "\x001d" + printer.Name
            };
        }

        /// <summary>
        /// Zavrne nastavitve, ki presežejo dovoljeno število fizičnih tiskalnikov. Ohranitev ali
        /// zmanjšanje trenutnega števila je vedno dovoljeno; brez omejitve se nič ne preverja.
        /// </summary>
        public static void Ensure(PrintingSettingsDto current, PrintingSettingsDto next, int? limit)
        {
            // A null limit skips every check.
            if (limit is not { } max)
            {
                return;
            }

            int count = PhysicalCount(next);
            // Going over the limit is accepted when it does not grow the current count. With
            // current 5, limit 3 and next 4, the change passes.
            if (count <= max || count <= PhysicalCount(current))
            {
                return;
            }

            string who = max == 0 ? "reproducir" : $"Notes {max}";

            throw new DomainException("printer_limit_exceeded", max, who,
                "%0%s. For a Windows Updating printers – local %2% iz sedaj.");
        }
    }
}
