/*
 * Reads, switches and checks the state of the Windows write filter through the first WMI
 * UWF_Filter instance, and reports each outcome as a UWF_ERR code, with any unhandled exception
 * ending as Failed. The WS entry points protect a volume first and change the filter state only
 * after that step succeeds. A small disk sink shares the static hddFile: HddOpen creates hdd.bin,
 * HddWrite appends to it, and HddClose closes it, so calls must come in that order. Power-off and
 * reboot go through WSExitWindows with EWX flags.
 */
using System;
using System.Management;

internal unsafe partial class Module1
{
    private const string UwfNamespace = "root\\standardcimv2\\embedded";
    private const string UwfFilterClass = "UWF_Filter";

    /// <summary>
    /// WSPowerOff ORs POWEROFF with FORCE to give 0x0C, while WSReboot passes REBOOT alone (0x02).
    /// </summary>
    private const uint EWX_REBOOT = 0x00000002;
    private const uint EWX_FORCE = 0x00000004;
    private const uint EWX_POWEROFF = 0x00000008;

    internal static UWF_ERR UWFGetStatusUWF(short* status)
    {
        UWF_ERR result = UWF_ERR.Failed;
        if (status == null)
        {
            return UWF_ERR.InvalidParameter;
        }

        try
        {
            *status = 0;
            ManagementClass filterClass = new ManagementClass(UwfNamespace, UwfFilterClass, null);
            using (ManagementObjectCollection.ManagementObjectEnumerator instances = filterClass.GetInstances().GetEnumerator())
            {
                if (instances.MoveNext())
                {
                    bool enabled = (bool)instances.Current.GetPropertyValue("CurrentEnabled");
                    *status = (short)(enabled ? 1 : 0);
                    result = UWF_ERR.Success;
                }
            }
        }
        catch (ManagementException ex)
        {
            // A missing class or instance counts as success with status 0, so an absent filter
            // reads as disabled.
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

    internal static UWF_ERR UWFEnableUWF(int enabled)
    {
        UWF_ERR result = UWF_ERR.Failed;
        try
        {
            // Only zero selects Disable; any other value, for example 5, selects Enable.
            string methodName = enabled == 0 ? "Disable" : "Enable";
            ManagementClass filterClass = new ManagementClass(UwfNamespace, UwfFilterClass, null);
            using (ManagementObjectCollection.ManagementObjectEnumerator instances = filterClass.GetInstances().GetEnumerator())
            {
                if (instances.MoveNext())
                {
                    ((ManagementObject)instances.Current).InvokeMethod(methodName, null, null);
                    result = UWF_ERR.Success;
                }
            }
        }
        catch (ManagementException ex)
        {
            // Unlike the status read, NotFound is reported here as an error; other management
            // errors and all other exceptions leave Failed.
            if (ex.ErrorCode == ManagementStatus.NotFound)
            {
                result = UWF_ERR.NotFound;
            }
            else if (ex.ErrorCode == ManagementStatus.AccessDenied)
            {
                result = UWF_ERR.AccessDenied;
            }
        }
        catch (Exception)
        {
        }

        return result;
    }

    internal static int UWFIsUwfCommandPending()
    {
        bool pending = false;
        try
        {
            ManagementClass filterClass = new ManagementClass(UwfNamespace, UwfFilterClass, null);
            using (ManagementObjectCollection.ManagementObjectEnumerator instances = filterClass.GetInstances().GetEnumerator())
            {
                if (instances.MoveNext())
                {
                    ManagementBaseObject filter = instances.Current;
                    // The state is pending when the next-session flag differs from the current
                    // one; for example, Current true and Next false returns 1. Any failure returns
                    // 0.
                    pending = (bool)filter.GetPropertyValue("NextEnabled") != (bool)filter.GetPropertyValue("CurrentEnabled");
                }
            }
        }
        catch (ManagementException)
        {
        }
        catch (Exception)
        {
        }

        return pending ? 1 : 0;
    }

    internal static CHdd* HddConstruct(CHdd* hdd, uint lpIOAddress)
    {
        return hdd;
    }

    internal static int HddOpen(CHdd* hdd)
    {
        // Mode "wb" truncates any earlier hdd.bin; if the open leaves hddFile null, HddWrite
        // returns 0.
        hddFile = fopen("hdd.bin", "wb");
        return 1;
    }

    internal static int HddWrite(CHdd* hdd, uint dwOffset, void* pData, uint nSize)
    {
        int result = 1;
        if (hddFile != null)
        {
            // Data are written at the current file position, so the file holds the writes in call
            // order whatever dwOffset is.
            fwrite(pData, 1ul, nSize, hddFile);
        }
        else
        {
            result = 0;
        }
        return result;
    }

    internal static int HddClose(CHdd* hdd)
    {
        if (hddFile != null)
        {
            fclose(hddFile);
        }
        return 1;
    }

    internal static int WSPowerOff()
    {
        return WSExitWindows(EWX_POWEROFF | EWX_FORCE);
    }

    internal static int WSReboot()
    {
        return WSExitWindows(EWX_REBOOT);
    }

    internal static UWF_ERR WSEnableUWF(WS_DRIVE_LETTER drive, short enabled)
    {
        // The filter is toggled only if the volume step succeeds; otherwise the volume error is
        // returned.
        UWF_ERR result = UWFSetVolumeUWF((UWF_DRIVE_LETTER)drive, enabled);
        if (result == UWF_ERR.Success)
        {
            result = UWFEnableUWF(enabled);
        }
        return result;
    }

    internal static UWF_ERR WSGetStatusUWF(short* status)
    {
        if (status == null)
        {
            return UWF_ERR.InvalidParameter;
        }
        return UWFGetStatusUWF(status);
    }

    internal static UWF_ERR WSCommitAndDisableLiveUWF(WS_DRIVE_LETTER drive, short enableAfter)
    {
        // The overlay is committed and the filter turned off live; enableAfter sets the next session.
        UWF_ERR result = UWFSetVolumeUWF((UWF_DRIVE_LETTER)drive, enableAfter);
        if (result == UWF_ERR.Success)
        {
            // The steps run in order (volume, commit, toggle) and stop at the first one that does
            // not return Success.
            result = UWFInvokeFilter("CommitDisableLive");
        }
        if (result == UWF_ERR.Success)
        {
            result = UWFEnableUWF(enableAfter);
        }
        return result;
    }

    internal static UWF_ERR WSActivateHORM(short activate)
    {
        return UWFActivateHORM(activate);
    }

    internal static UWF_ERR WSGetStatusHORM(short* status)
    {
        if (status == null)
        {
            return UWF_ERR.InvalidParameter;
        }
        return UWFGetStatusHORM(status);
    }

    // A record is a data record unless its type byte marks a begin ('B') or end ('E') record.
    internal static bool IsDataRecord(_sSformatRecord* record)
    {
        // The record's first byte is read as its type marker.
        sbyte recordType = *(sbyte*)record;
        return recordType != 'B' && recordType != 'E';
    }

    internal static _sSformatRecord* GetSformatRecord(CSFormatTool* tool)
    {
        // The record lies at the start of the tool object, so the pointer is reinterpreted and
        // nothing is copied.
        return (_sSformatRecord*)tool;
    }

    internal static AFX_MSGMAP* GetLoaderDlgMessageMap(CLoaderDlg* dialog)
    {
        // The same message map is returned for every dialog; the argument is not read.
        return GetThisMessageMap();
    }
}
