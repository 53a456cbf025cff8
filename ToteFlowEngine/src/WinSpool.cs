/*
 * Sends raw byte buffers to a Windows printer through the spooler API and lists the names of
 * installed printers. Print opens the printer, starts a RAW document, writes the whole buffer as
 * one page, and then ends the document and closes the handle in nested finally blocks, so cleanup
 * runs even when a step throws. List uses the usual two-call EnumPrinters pattern: it first asks
 * for the buffer size, then fills an unmanaged buffer and reads the PRINTER_INFO_4 records from
 * it. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ToteFlow.Engine;

// The RAW data type makes the spooler copy the bytes to the port without any translation.
internal static class WinSpool
{
    [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool OpenPrinter(string name, out nint h, nint defaults);
    [DllImport("winspool.drv", SetLastError=true)] static extern bool ClosePrinter(nint h);
    [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern int StartDocPrinter(nint h, int level, [In] DOCINFO di);
    [DllImport("winspool.drv", SetLastError=true)] static extern bool EndDocPrinter(nint h);
    [DllImport("winspool.drv", SetLastError=true)] static extern bool StartPagePrinter(nint h);
    [DllImport("winspool.drv", SetLastError=true)] static extern bool EndPagePrinter(nint h);
    [DllImport("winspool.drv", SetLastError=true)] static extern bool WritePrinter(nint h, byte[] buf, int count, out int written);
    [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool EnumPrinters(uint flags, string name, uint level, nint buf, uint cb, out uint needed, out uint returned);

    // One PRINTER_INFO_4 record per installed printer: { PWSTR pPrinterName; PWSTR pServerName; DWORD Attributes; }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct PRINTER_INFO_4 { public nint pPrinterName, pServerName; public uint Attributes; }
    /// <summary>
    /// Declared as a class so it is marshalled by reference, which is the DOC_INFO_1 pointer
    /// StartDocPrinter expects at level 1. The field order must stay the same as in that struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] class DOCINFO {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }
    public static void Print(string printer, byte[] data)
    {
        if (string.IsNullOrEmpty(printer)) throw new Exception("Choose a Windows printer on the Printer screen first.");
        if (printer.Contains('\t') || printer.Contains('\n')) throw new Exception("Invalid printer name");
        nint h;
        if (!OpenPrinter(printer, out h, 0)) throw new Exception($"Cannot open printer '{printer}' (Windows error {Marshal.GetLastWin32Error()})");
        try
        {
            var info = new DOCINFO { pDocName = "ToteFlow", pDataType = "RAW" };
            // StartDocPrinter returns a job id, or zero on failure. If it fails, only the outer
            // finally runs, so the handle is closed without calling EndDocPrinter.
            if (StartDocPrinter(h, 1, info) == 0) throw new Exception($"StartDocPrinter failed (Windows error {Marshal.GetLastWin32Error()})");
            try
            {
                StartPagePrinter(h);
                // A partial write, where written is less than data.Length, is treated the same as
                // a false return.
                if (!WritePrinter(h, data, data.Length, out var written) || written != data.Length) throw new Exception($"WritePrinter failed (Windows error {Marshal.GetLastWin32Error()})");
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
    // Every locally installed printer (flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS).
    // Level 4 returns names only — it never opens the printers, so it can't stall on a sleeping one.
    public static List<string> List()
    {
        var names = new List<string>();
        const uint flags = 0x2 | 0x4, level = 4;
        // This call passes no buffer and a size of zero, so it only reports the byte count needed.
        // Its return value is ignored because it is expected to fail.
        EnumPrinters(flags, null!, level, 0, 0, out var needed, out var _);
        // A needed size of zero means there are no printers, so the empty list is returned.
        if (needed == 0) return names;
        var buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            // The records sit one after another at the start of the buffer, and the name strings
            // they point to live in the same block. Each name must therefore be copied out before
            // FreeHGlobal. For example, on 64-bit each record is 24 bytes, so three printers sit
            // at offsets 0, 24 and 48.
            if (!EnumPrinters(flags, null!, level, buf, needed, out needed, out var count)) return names;
            int rec = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < count; i++)
            {
                var p = Marshal.PtrToStructure<PRINTER_INFO_4>(buf + i * rec);
                var name = Marshal.PtrToStringUni(p.pPrinterName);
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return names;
    }
}
