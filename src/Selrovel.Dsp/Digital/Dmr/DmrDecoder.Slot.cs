using System.Text;

namespace Selrovel.Dsp.Digital.Dmr;

public sealed partial class DmrDecoder
{
    sealed partial class Slot
    {
        /// <summary>
        /// The talker alias, once its header and every block its length needs are in; otherwise
        /// <c>null</c>. Format 0 is 7-bit characters, 1 ISO-8859-1, 2 UTF-8 and 3 UTF-16BE, all
        /// packed most significant bit first.
        /// </summary>
        public string? AliasText()
        {
            if (_aliasText != null)
                return _aliasText;
            if ((_aliasParts & 1) == 0 || _aliasLength == 0)
                return null;

            var width = _aliasFormat switch { 0 => 7, 3 => 16, _ => 8 };
            // The length counts characters; UTF-8 counts its bytes the same way here, as the
            // field gives no other measure.
            var bits = Math.Min(_aliasLength * width, _aliasBits.Length);
            var blocks = Math.Max(0, (bits - 49 + 55) / 56);
            for (var part = 1; part <= blocks; part++)
                if ((_aliasParts & 1 << part) == 0)
                    return null;

            var count = bits / width;
            var units = new byte[width == 16 ? 2 * count : count];
            for (var c = 0; c < count; c++)
            {
                var value = 0;
                for (var i = 0; i < width; i++) value = value << 1 | _aliasBits[c * width + i];
                if (width == 16)
                    (units[2 * c], units[2 * c + 1]) = ((byte)(value >> 8), (byte)value);
                else
                    units[c] = (byte)value;
            }

            var text = _aliasFormat switch
            {
                2 => Encoding.UTF8.GetString(units),
                3 => Encoding.BigEndianUnicode.GetString(units),
                _ => Encoding.Latin1.GetString(units),
            };
            return _aliasText = text.TrimEnd('\0', ' ');
        }
    }
}
