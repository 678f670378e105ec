/*
 * Binds the C runtime's fopen, fwrite and fclose, user32's ExitWindowsEx and the Unified Write
 * Filter's WMI classes for the rest of Module1. Each UWF helper fetches instances through
 * UWFInstances, acts on the first match and stops, and turns a ManagementException into a UWF_ERR
 * through UWFError or its own check. Any other exception ends in Failed, the value each result
 * starts from.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

internal enum UWF_ERR { Success, Failed, InvalidParameter, NotFound, AccessDenied }

internal enum UWF_DRIVE_LETTER { A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

internal enum WS_DRIVE_LETTER { A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

// Opaque native types: only pointers to them are passed.
internal struct CHdd { }
internal struct _sSformatRecord { }
internal struct CSFormatTool { }
internal struct AFX_MSGMAP { }
internal struct CLoaderDlg { }
internal struct _iobuf { }

internal unsafe partial class Module1
{
    // The disk image stream, opened by HddOpen.
    internal static _iobuf* hddFile;

    // The loader dialog class's one message map, shared by every dialog.
    private static readonly AFX_MSGMAP* messageMap = (AFX_MSGMAP*)NativeMemory.AllocZeroed((nuint)sizeof(AFX_MSGMAP));

    /// <summary>
    /// Cdecl matches msvcrt's export; per the C standard a null result means the file could not be
    /// opened.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
    internal static extern _iobuf* fopen(string fileName, string mode);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong fwrite(void* buffer, ulong size, ulong count, _iobuf* stream);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int fclose(_iobuf* stream);

    [DllImport("user32")]
    private static extern int ExitWindowsEx(uint flags, uint reason);

    /// <summary>
    /// Returns the one pointer made at type load, so every caller gets the same address of one
    /// zeroed byte, the size C# gives an empty struct.
    /// </summary>
    internal static AFX_MSGMAP* GetThisMessageMap()
    {
        return messageMap;
    }

    /// <summary>
    /// ExitWindowsEx returns nonzero on success and zero on failure; the reason code passed is
    /// always 0.
    /// </summary>
    internal static int WSExitWindows(uint flags)
    {
        return ExitWindowsEx(flags, 0);
    }

    /// <summary>
    /// WMI exceptions are not caught here; UWFSetVolumeUWF, UWFInvokeFilter and UWFGetStatusHORM
    /// wrap this call in try.
    /// </summary>
    private static ManagementObjectCollection UWFInstances(string className)
    {
        return new ManagementClass(UwfNamespace, className, null).GetInstances();
    }

    private static UWF_ERR UWFError(ManagementException ex)
    {
        if (ex.ErrorCode == ManagementStatus.NotFound)
        {
            return UWF_ERR.NotFound;
        }
        if (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            return UWF_ERR.AccessDenied;
        }
        return UWF_ERR.Failed;
    }

    /// <summary>
    /// Matches the volume by letter name plus colon, e.g. C gives "C:", and only its next-session
    /// entry, where CurrentSession is false. Nonzero enabled calls Protect, 0 calls Unprotect. With
    /// no matching volume, as for Z, the result stays Failed.
    /// </summary>
    internal static UWF_ERR UWFSetVolumeUWF(UWF_DRIVE_LETTER drive, short enabled)
    {
        UWF_ERR result = UWF_ERR.Failed;
        try
        {
            // Protection can only be changed for the next session.
            string driveLetter = drive.ToString() + ":";
            foreach (ManagementObject volume in UWFInstances("UWF_Volume"))
            {
                if ((string)volume.GetPropertyValue("DriveLetter") == driveLetter && !(bool)volume.GetPropertyValue("CurrentSession"))
                {
                    volume.InvokeMethod(enabled == 0 ? "Unprotect" : "Protect", null, null);
                    result = UWF_ERR.Success;
                    break;
                }
            }
        }
        catch (ManagementException ex)
        {
            result = UWFError(ex);
        }
        catch (Exception)
        {
        }

        return result;
    }

    /// <summary>
    /// Any nonzero activate enables HORM; only 0 disables it.
    /// </summary>
    internal static UWF_ERR UWFActivateHORM(short activate)
    {
        return UWFInvokeFilter(activate == 0 ? "DisableHORM" : "EnableHORM");
    }

    /// <summary>
    /// Invokes methodName on the first filter instance only; if the class has no instances the loop
    /// never runs and Failed is returned.
    /// </summary>
    private static UWF_ERR UWFInvokeFilter(string methodName)
    {
        UWF_ERR result = UWF_ERR.Failed;
        try
        {
            foreach (ManagementObject filter in UWFInstances(UwfFilterClass))
            {
                filter.InvokeMethod(methodName, null, null);
                result = UWF_ERR.Success;
                break;
            }
        }
        catch (ManagementException ex)
        {
            result = UWFError(ex);
        }
        catch (Exception)
        {
        }

        return result;
    }

    /// <summary>
    /// The null check sits before the try so it returns InvalidParameter at once; *status is zeroed
    /// first so every later failure leaves 0. Only NotFound is remapped: access denied gives
    /// Failed, not the AccessDenied that UWFError would give.
    /// </summary>
    internal static UWF_ERR UWFGetStatusHORM(short* status)
    {
        UWF_ERR result = UWF_ERR.Failed;
        if (status == null)
        {
            return UWF_ERR.InvalidParameter;
        }

        try
        {
            *status = 0;
            foreach (ManagementObject filter in UWFInstances(UwfFilterClass))
            {
                *status = (short)((bool)filter.GetPropertyValue("HORMEnabled") ? 1 : 0);
                result = UWF_ERR.Success;
                break;
            }
        }
        catch (ManagementException ex)
        {
            // As in UWFGetStatusUWF, a missing filter reads as Success with status 0.
            if (ex.ErrorCode == ManagementStatus.NotFound)
            {
                result = UWF_ERR.Success;
            }
        }
        catch (Exception)
        {
        }

        return result;
    }
}
