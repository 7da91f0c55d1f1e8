/*
 * Declares two P/Invoke entry points in a native DLL: DKGetAPageWebView takes a byte-array file
 * name with its length plus page and size values, and returns an int along with an IntPtr image
 * and page metrics through out parameters; DKFreeMem takes an IntPtr.
 */
using System;

public class OBBERAOpenDocument
{
    private const string DLLPath = "ObberaOpenDocument.dll";

    [System.Runtime.InteropServices.DllImport(DLLPath, EntryPoint = "DKGetAPageWebView")]
    public static extern int DKGetAPageWebView(byte[] AFileName, int AFileNameLen, int APageNumber, int AnOutputWidth, int ASegmentX, int ASegmentHeight, out IntPtr AnImage, out int APageWidth, out int APageHeight, out float ARatio, out int AnOffset);


    [System.Runtime.InteropServices.DllImport(DLLPath, EntryPoint = "DKFreeMem")]
    public static extern void DKFreeMem(IntPtr APtr);
}
