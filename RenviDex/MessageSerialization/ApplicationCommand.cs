namespace RenviDex.MessageSerialization
{
    /// <summary>
    /// Command bytes of the loader's program-mode frames.
    /// </summary>
    enum ApplicationCommand
    {
        GO = AK2MsgSubcodeConst.MT_START_DOWNLOAD,
        PROGRAM = AK2MsgSubcodeConst.MT_PROGRAM_BLOCK,
        UNPACK_STATUS = AK2MsgSubcodeConst.MT_PROGRAM_UNPACK_STATUS_GET,
        UPLOAD = AK2MsgSubcodeConst.MT_START_IP_DOWNLOAD,
        UPLOAD_STATUS = AK2MsgSubcodeConst.MT_IP_DOWNLOAD_STATUS_GET,
        ENTER_CMD_MODE = AK2MsgSubcodeConst.MT_ENTER_COMMAND_MODE,
        EXIT_CMD_MODE = AK2MsgSubcodeConst.MT_EXIT_COMMAND_MODE,
        CLEAR_MEM = AK2MsgSubcodeConst.MT_START_FLASH_ERASURE,
        CLEAR_MEM_STATUS = AK2MsgSubcodeConst.MT_FLASH_ERASURE_STATUS_GET,
        /// <summary>
        /// The byte CLEAR_MEM fills the erased flash with.
        /// </summary>
        CLEAR_PATTERN = 0xFF,
    }
}
