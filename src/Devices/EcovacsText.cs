/*
 * Converts JSON tokens to strings or rounded integers, turning nulls into empty or null.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
namespace SOLNOTEC.Devices
{
    public static class EcovacsText
    {
        public static string str(JToken t)
        {
            if(t==null||t.Type==JTokenType.Null)return string.Empty;
            return t.Type==JTokenType.String?(string)t:t.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Math.Round rounds halves to even: "2.5" gives 2, "3.5" gives 4, and non-numeric text
        /// gives null.
        /// </summary>
        public static int? num(JToken t)
        {
            double d;
            return t==null||!double.TryParse(str(t),NumberStyles.Float,CultureInfo.InvariantCulture,out d)
                ?(int?)null:(int)Math.Round(d);
        }
    }
}
