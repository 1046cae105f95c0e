/*
 * Holds a companion's hair item, beard item and hair colour, turns them into one pipe-separated
 * text and back, and applies them to a VisEquipment.
 */
using UnityEngine;

namespace Companions
{
    /// <summary>How a companion looks: hair and beard item and their colour, kept as "hair|beard|r,g,b".</summary>
    public class CompanionAppearance
    {
        public string Hair = "";
        public string Beard = "";
        public Vector3 HairColor = Vector3.one;

        public static CompanionAppearance Deserialize(string s)
        {
            CompanionAppearance a = new CompanionAppearance();
            // Null reads as empty text, which leaves both items empty and the colour at its
            // default.
            string[] p = (s ?? "").Split('|');
            if (p.Length > 0) a.Hair = p[0];
            if (p.Length > 1) a.Beard = p[1];
            string[] c = p.Length > 2 ? p[2].Split(',') : new string[0];
            // The colour is taken only when the third part has exactly three numbers that parse in
            // invariant culture; otherwise it stays (1,1,1). Example: "Hair1|Beard2|0.5,0.4,0.3".
            if (c.Length == 3 && float.TryParse(c[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r)
                && float.TryParse(c[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float g)
                && float.TryParse(c[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float b))
                a.HairColor = new Vector3(r, g, b);
            return a;
        }

        /// <summary>
        /// Invariant formatting writes '.' decimals, which is what Deserialize parses.
        /// </summary>
        public string Serialize() => System.FormattableString.Invariant($"{Hair}|{Beard}|{HairColor.x},{HairColor.y},{HairColor.z}");

        internal void ApplyTo(VisEquipment vis)
        {
            vis.SetHairItem(Hair);
            vis.SetBeardItem(Beard);
            vis.SetHairColor(HairColor);
        }
    }
}
