using System;
using System.Linq;
using System.Text;
using UC.Common;

namespace Device.XmppSimple
{
    // Binds a code (an availability, or 20 for "profile changed") and the absence text to the status text and
    // to the avatar, for other clients running this device.
    public static class Hack
    {
        // An invisible separator before the code, which plain status text lacks.
        private const char StatusMarker = '\u2063';
        // Ends a tagged image: image data, tag text (UTF-8), tag length (4 bytes), this marker.
        private static readonly byte[] ImageMarker = Encoding.ASCII.GetBytes("XSDHACK1");

        public static string EncodeString(string text, int code)
        {
            return string.Concat(text, StatusMarker, code);
        }
        public static bool DecodeString(string message, out int code, out string text)
        {
            int index = message == null ? -1 : message.LastIndexOf(StatusMarker);
            text = index > 0 ? message.Substring(0, index) : null;
            code = 0;
            return index >= 0 && int.TryParse(message.Substring(index + 1), out code);
        }
        public static byte[] EncodeImage(byte[] image, Availability availability, string absenceText, bool useDefault)
        {
            ReadTag(image, out int imageLength);
            byte[] tag = Encoding.UTF8.GetBytes(string.Format("{0}|{1}|{2}", (int)availability, useDefault ? 1 : 0, absenceText));
            return image.Take(imageLength).Concat(tag).Concat(BitConverter.GetBytes(tag.Length)).Concat(ImageMarker).ToArray();
        }
        public static bool DecodeImage(byte[] image, out Availability availability, out string absenceText, out bool useDefault)
        {
            string[] parts = ReadTag(image, out _)?.Split('|', 3);
            availability = parts == null ? Availability.Available : (Availability)int.Parse(parts[0]);
            useDefault = parts != null && parts[1] == "1";
            absenceText = parts == null || parts[2].Length == 0 ? null : parts[2];
            return parts != null;
        }
        // The tag text of a tagged image, else null; imageLength: the length before the tag.
        private static string ReadTag(byte[] image, out int imageLength)
        {
            int end = image.Length - ImageMarker.Length - 4;
            int tagLength = end < 0 || !image.Skip(end + 4).SequenceEqual(ImageMarker) ? 0 : BitConverter.ToInt32(image, end);
            imageLength = tagLength > 0 && tagLength <= end ? end - tagLength : image.Length;
            return imageLength == image.Length ? null : Encoding.UTF8.GetString(image, imageLength, tagLength);
        }
    }
}
