namespace RenviDex.MessageSerialization
{
    /// <summary>
    /// The loader's answer to GO.
    /// </summary>
    enum VersionResponse
    {
        VERSION_RESPONSE = AK2MsgSubcodeConst.MT_START_DOWNLOAD_RESP,
    }
}
