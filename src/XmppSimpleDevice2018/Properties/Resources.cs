namespace Properties
{
    public static class Resources
    {
        // Name of the embedded default avatar.
        public const string ResourceName = "DefaultAvatar.png";
        // {0}: JID node, {1}: availability, {2}: status message.
        public const string OnStatusChanged = "Status of {0}: {1} \"{2}\"";
    }
}
