namespace QuestPDF.Infrastructure; internal static class Yer { }
