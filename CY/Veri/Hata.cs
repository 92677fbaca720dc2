namespace CY.Veri { public class Hata : Exception { public Hata(string m) : base(m) { } } }
