namespace RenviDex
{
    /// <summary>
    /// The status bytes a board answers and the results of the flows, and the error numbers that
    /// ReportError hands to LastErrorNo, each the public ErrorNo value of the same meaning.
    /// </summary>
    enum Error
    {
        SUCCESS = (int)StatusEnum.Success,
        BUSY = (int)StatusEnum.Busy,
        ERROR = (int)StatusEnum.Failure,
        /// <summary>
        /// The board has no download or unpacking running.
        /// </summary>
        IDLE = 3,
        FAILED = -1,

        ERROR_FILE_NOT_FOUND = (int)ErrorNo.FileNotFound,
        ERROR_INVALID_IP_ADDRESS = (int)ErrorNo.InvalidTFTPServerIPAddress,
        ERROR_PORT_OPEN = (int)ErrorNo.FailedOpeningSerialPort,
        ERROR_DLOAD_ANS = (int)ErrorNo.DeviceIsBusy,
        ERROR_UPLOAD_ANS = (int)ErrorNo.DeviceIsBusy,
        ERROR_PROGRAM_FAILED = (int)ErrorNo.ProgrammingFailed,
        ERROR_UNPACK_FAILED = (int)ErrorNo.FailedUnpacking,
        ERROR_UPLOAD_STATUS = (int)ErrorNo.FailedTFTPDownload,
        ERROR_EXIT_PROG_MODE = (int)ErrorNo.ExitProgrammingModeFailed,
        ERROR_CLEAR_MEMORY_FAILED = (int)ErrorNo.ClearMemFailed,
        ERROR_PARSE_FILE = (int)ErrorNo.ParseFile,
        ERROR_HW_DETECT_MODE_NOT_SUPPORTED = (int)ErrorNo.DetectModeNotSuppported,
        ERROR_FILE_FORMAT = (int)ErrorNo.WrongeFileType,
        ERROR_HW_DETECT_FAILED = (int)ErrorNo.FailedDetectingHw,
    }
}
