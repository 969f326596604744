namespace RenviDex.MessageSerialization
{
    /// <summary>
    /// Answer bytes of the loader, each at byte 2 of its frame, with the status at byte 3.
    /// </summary>
    enum Response
    {
        PROGRAM_ANS = AK2MsgSubcodeConst.MT_PROGRAM_BLOCK_RESP,
        UNPACK_STATUS_ANS = AK2MsgSubcodeConst.MT_PROGRAM_UNPACK_STATUS_RESP,
        UPLOAD_ANS = AK2MsgSubcodeConst.MT_START_IP_DOWNLOAD_RESP,
        UPLOAD_STATUS_ANS = AK2MsgSubcodeConst.MT_IP_DOWNLOAD_STATUS_GET_RESP,
        ENTER_CMD_MODE_ANS = AK2MsgSubcodeConst.MT_RESP_ENTER_COMMAND_MODE,
        EXIT_CMD_MODE_ANS = AK2MsgSubcodeConst.MT_RESP_EXIT_COMMAND_MODE,
        CLEAR_MEM_ANS = AK2MsgSubcodeConst.MT_START_FLASH_ERASURE_RESP,
        CLEAR_MEM_STATUS_ANS = AK2MsgSubcodeConst.MT_FLASH_ERASURE_STATUS_GET_RESP,
    }
}
