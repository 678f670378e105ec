using System.IO;
using System.Management;
using System.Reflection;
using Xunit;

// One class: its tests run one at a time, as they share the WMI stand-in and the working folder.
public unsafe class Tests
{
    [Fact]
    public void UwfStatusIsReadAndNullIsRefused()
    {
        // Starting at 1 shows that the call overwrites status.
        short status = 1;
        Assert.Equal(UWF_ERR.Success, Module1.WSGetStatusUWF(&status));
        Assert.Equal(0, status);
        Assert.Equal(UWF_ERR.InvalidParameter, Module1.WSGetStatusUWF(null));
        Assert.Equal(UWF_ERR.InvalidParameter, Module1.WSGetStatusHORM(null));
    }

    [Fact]
    public void EnableUwfSetsPendingAndAVolumeFailureLeavesTheFilterAlone()
    {
        Assert.Equal(UWF_ERR.Success, Module1.WSEnableUWF(WS_DRIVE_LETTER.C, 1));
        Assert.Equal(1, Module1.UWFIsUwfCommandPending());
        Assert.Equal(UWF_ERR.Success, Module1.WSEnableUWF(WS_DRIVE_LETTER.C, 0));
        Assert.Equal(0, Module1.UWFIsUwfCommandPending());
        Assert.Equal(UWF_ERR.Failed, Module1.WSEnableUWF(WS_DRIVE_LETTER.Z, 1));
        Assert.Equal(0, Module1.UWFIsUwfCommandPending());
    }

    [Fact]
    public void CommitAndDisableLiveTurnsTheFilterOffNow()
    {
        // Reaches the shared static filter instance directly to mark it on now before the calls
        // below.
        ManagementBaseObject filter = new ManagementClass(null, "UWF_Filter", null).GetInstances().GetEnumerator().Current;
        filter.Properties["CurrentEnabled"] = true;
        Module1.WSEnableUWF(WS_DRIVE_LETTER.C, 1);
        Assert.Equal(0, Module1.UWFIsUwfCommandPending());
        Assert.Equal(UWF_ERR.Success, Module1.WSCommitAndDisableLiveUWF(WS_DRIVE_LETTER.C, 1));
        Assert.False((bool)filter.GetPropertyValue("CurrentEnabled"));
        Assert.Equal(1, Module1.UWFIsUwfCommandPending());
    }

    [Fact]
    public void HormIsActivatedAndReadBack()
    {
        short status;
        Assert.Equal(UWF_ERR.Success, Module1.WSActivateHORM(1));
        Assert.Equal(UWF_ERR.Success, Module1.WSGetStatusHORM(&status));
        Assert.Equal(1, status);
        Module1.WSActivateHORM(0);
        Module1.WSGetStatusHORM(&status);
        Assert.Equal(0, status);
    }

    [Fact]
    public void DiskImageHoldsTheBlocksInOrder()
    {
        CHdd hdd;
        byte* blocks = stackalloc byte[] { 1, 2, 3 };
        Module1.HddConstruct(&hdd, 0);
        Module1.HddOpen(&hdd);
        // Both writes name block 0, yet the file is expected to hold 1, 2, 3, so the second write
        // lands after the first.
        Assert.Equal(1, Module1.HddWrite(&hdd, 0, blocks, 2));
        Assert.Equal(1, Module1.HddWrite(&hdd, 0, blocks + 2, 1));
        Module1.HddClose(&hdd);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes("hdd.bin"));
    }

    [Fact]
    public void PowerOffAndRebootAreAsked()
    {
        Assert.Equal(1, Module1.WSPowerOff());
        Assert.Equal(1, Module1.WSReboot());
    }

    [Fact]
    public void OnlyBeginAndEndRecordsAreNotData()
    {
        // Each pointer is a single type byte cast to CSFormatTool*.
        byte* types = stackalloc byte[] { (byte)'B', (byte)'E', (byte)'D' };
        Assert.False(Module1.IsDataRecord(Module1.GetSformatRecord((CSFormatTool*)types)));
        Assert.False(Module1.IsDataRecord(Module1.GetSformatRecord((CSFormatTool*)(types + 1))));
        Assert.True(Module1.IsDataRecord(Module1.GetSformatRecord((CSFormatTool*)(types + 2))));
    }

    [Fact]
    public void EveryLoaderDialogGetsTheOneMessageMap()
    {
        CLoaderDlg first, second;
        // The test expects one non-null pointer whatever dialog is passed.
        Assert.True(Module1.GetLoaderDlgMessageMap(&first) != null);
        Assert.True(Module1.GetLoaderDlgMessageMap(&first) == Module1.GetLoaderDlgMessageMap(&second));
    }

    [Fact]
    public void UpdatePathRecordsTheStartFolder()
    {
        // SetCurrentDirectory is process-wide and not restored, so hdd.bin in other tests may land
        // in this temp folder.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.SetCurrentDirectory(folder);
        // Runs the updatepath assembly's entry point with empty args, then expects its output file
        // to hold this folder's path.
        Assembly.Load("updatepath").EntryPoint.Invoke(null, new object[] { new string[0] });
        Assert.Equal(folder, File.ReadAllText(@"D:\TEMP\UPDATEBBpath.txt"));
    }
}
