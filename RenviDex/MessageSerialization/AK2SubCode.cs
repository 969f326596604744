namespace RenviDex.MessageSerialization
{
    /// <summary>
    /// Subcodes of the application's answers, read at byte 15 of a received DNIP frame.
    /// </summary>
    enum AK2SubCode
    {
        SetVar_Ack = AK2MsgSubcodeConst.MT_RV_RESP,
    }
}
