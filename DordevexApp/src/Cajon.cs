using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace Dordevex.App;

/// <summary>
/// Cajón de dinero conectado a la impresora de tickets: se abre mandando el pulso ESC/POS
/// directo a esa impresora por la cola de impresión de Windows (datos RAW).
/// </summary>
internal static class Cajon
{
    /// <summary>ESC p 0 25 250: pulso en el pin 2 del conector del cajón.</summary>
    private static readonly byte[] Pulso = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>Manda el pulso; "" usa la impresora predeterminada. Nunca lanza: devuelve si se envió.</summary>
    public static bool Abrir(string impresora)
    {
        IntPtr h = IntPtr.Zero;
        try
        {
            if (string.IsNullOrWhiteSpace(impresora)) impresora = new PrinterSettings().PrinterName;
            if (!OpenPrinter(impresora, out h, IntPtr.Zero)) return false;
            var doc = new DocInfo { Nombre = "Cajón", Tipo = "RAW" };
            if (StartDocPrinter(h, 1, doc) == 0) return false;
            try
            {
                if (!StartPagePrinter(h)) return false;
                var ok = WritePrinter(h, Pulso, Pulso.Length, out var escritos) && escritos == Pulso.Length;
                EndPagePrinter(h);
                return ok;
            }
            finally { EndDocPrinter(h); }
        }
        catch (Exception) { return false; }   // sin cola de impresión (u otro sistema): no se abre
        finally { if (h != IntPtr.Zero) ClosePrinter(h); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Nombre = "";
        [MarshalAs(UnmanagedType.LPWStr)] public string? Archivo;
        [MarshalAs(UnmanagedType.LPWStr)] public string Tipo = "";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr defecto);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr h, int nivel, [In] DocInfo doc);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr h, byte[] datos, int largo, out int escritos);
}
