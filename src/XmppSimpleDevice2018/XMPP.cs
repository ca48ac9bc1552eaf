namespace Device.XmppSimple
{
    // Names of vcard-temp (XEP-0054) that the device reads.
    public static class XMPP
    {
        public const string VCardNameSpace = "vcard-temp";
        public const string BinValueTag = "BINVAL";
        public const string MimeTypeTag = "TYPE";
    }
}
