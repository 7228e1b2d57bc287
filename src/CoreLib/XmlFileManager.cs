/*
 * A hidden-by-default column for one named stat, with that name used as name, captions and needed
 * stat, and a QuoteForm of 175.
 */
using Seldevel.Model;


namespace CoreLib
{
    public class XmlFileManager : RegistrySite
    {
        public XmlFileManager(string statName)
        {
            Name = statName;
            Caption = statName;
            MenuCaption = statName;
            Hint = string.Empty;
            CanChangeVisible = true;
            SizeAbility = 1.5f;
            Visible = false;
            QuoteForm = 175f;
            StatsNeeded = new[] { statName };
        }
    }
}
