/*
 * Holds the subcode values written to a header's SubCode. Each response is its command plus one,
 * for example MT_PROGRAM_BLOCK 0x11 and its response 0x12. The NV and MT sets reuse the same
 * numbers (0x0F and 0x10 appear in both), so a subcode alone does not identify a message. The
 * message id, tested at byte 6 in AK2Message.Deserialize, tells the two sets apart.
 */
namespace RenviDex.MessageSerialization
{
    class AK2MsgSubcodeConst
    {
        public const int NV_RESTART_CMD = 0x0F;
        public const int NV_RESTART_RSP = 0x10;
        public const int NV_DEL_ALL_CMD = 0x66;
        public const int MT_RV = 0x04;
        public const int MT_RV_RESP = 0x05;
        public const int MT_START_DOWNLOAD = 0x0F;
        public const int MT_START_DOWNLOAD_RESP = 0x10;
        public const int MT_PROGRAM_BLOCK = 0x11;
        public const int MT_PROGRAM_BLOCK_RESP = 0x12;
        public const int MT_PROGRAM_UNPACK_STATUS_GET = 0x13;
        public const int MT_PROGRAM_UNPACK_STATUS_RESP = 0x14;
        public const int MT_START_IP_DOWNLOAD = 0x15;
        public const int MT_START_IP_DOWNLOAD_RESP = 0x16;
        public const int MT_IP_DOWNLOAD_STATUS_GET = 0x17;
        public const int MT_IP_DOWNLOAD_STATUS_GET_RESP = 0x18;
        public const int MT_ENTER_COMMAND_MODE = 0x40; 
        public const int MT_RESP_ENTER_COMMAND_MODE = 0x41; 
        public const int MT_EXIT_COMMAND_MODE = 0x42; 
        public const int MT_RESP_EXIT_COMMAND_MODE = 0x43; 
        public const int MT_START_FLASH_ERASURE = 0x26;
        public const int MT_START_FLASH_ERASURE_RESP = 0x27;
        public const int MT_FLASH_ERASURE_STATUS_GET = 0x28;
        public const int MT_FLASH_ERASURE_STATUS_GET_RESP = 0x29;

        // Application requests sent over DNIP while the board runs its application.
        public const int SendRestartReqSubcode = NV_RESTART_CMD;
        public const int ClearMemReqSubcode = NV_DEL_ALL_CMD;
        public const int ClearMemReqSizeOfData = 2;
        /// <summary>
        /// Unlike the two requests above, which use NV values, this one takes the MT subcode 0x04.
        /// </summary>
        public const int SetVarID = MT_RV;
        public const int SetVarSizeOfData = 4;
        public const int VARID_TIMING_DELAY = 0x0001;

    }
}
