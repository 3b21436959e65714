/*
 * Lists the states an update run reports to ProgressShowOut: connection, upload, verification,
 * reboot and version results.
 */
namespace EocUpdateApp
{
    //升级状态
    public enum UpdataState
    {
        Connectioning,
        ConnectSuccess,
        ConnectFail,
        Offline,
        Des,
        Txt,
        Upload,
        UploadSuccess,
        XYING,
        XYNO,
        XYOK,
        SUPEROK,
        Success,
        Failure,
        WaitingReboot,
        Rebooting,
        GetVersion,
        VerError,
        GetVerFailure
    }
}
