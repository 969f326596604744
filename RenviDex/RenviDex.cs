/*
 * Declares the shared enumerations for programming mode, error results, hardware detection and
 * device status codes.
 */
namespace RenviDex
{
    public enum ProMode
    {
        SerialMode,
        TFTPMode,
    }

    public enum ErrorNo
    {
        Ok,
        FileNotFound,
        InvalidTFTPServerIPAddress,
        ProgrammingInProgress,
        ProgrammingNotStarted,
        FailedOpeningSerialPort,
        DeviceIsBusy,
        ProgrammingFailed,
        FailedUnpacking,
        FailedTFTPDownload,
        ExitProgrammingModeFailed,
        ClearMemFailed,
        ParseFile,

        DetectModeNotSuppported,
        WrongeFileType,
        FailedDetectingHw,

        /// <summary>
        /// InternalError is pinned at 200, while the members above it take implicit values 0
        /// through 15, so adding a member before it does not shift it.
        /// </summary>
        InternalError = 200,
    }

    public enum DetectMode
    {
        H8 = 0,
        ARM9 = 1,
        /// <summary>
        /// Detecting follows ARM9 and so takes the value 2.
        /// </summary>
        Detecting,
        NotDefined = 0xFF
    }

    public enum HardwareType
    {
        H8 = 0,
        ARM9,
        Notfound = 0xFF
    }

    public enum StatusEnum
    {
        Success = 0x00,
        Busy = 0x01,
        Failure = 0x02,
        InvalidCommand = 0xFF
    }
}
