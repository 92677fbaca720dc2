// Stand-in for QuestPDF: the colour and page-size constants its callers use.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public static class Colors
{
    public static readonly Color White = "#FFFFFF";
    public static readonly Color Black = "#000000";

    public static class Grey
    {
        public static readonly Color Lighten1 = "#BDBDBD";
        public static readonly Color Darken3 = "#424242";
    }
}

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.4f, 842f);
}
