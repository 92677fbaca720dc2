/*
 * Builds an entity's list from the definition and fills it with rows from app.Listele. The
 * constructor turns the filter pairs into a Kosul, picks the columns, builds the header strip with
 * the count and the filter badges, stacks the grid and the empty message in one cell, and then
 * calls Yenile. Yenile turns each record into a Satir with its texts and brushes worked out in
 * advance, so the grid only binds by index. Clicks, keys and the context menu find the Satir
 * behind the element they hit through SatirBul and pass its record to Gezgin or
 * KayitPenceresi.Sil.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// An entity's list: the definition's list columns (virtual fields too) with choice labels as
/// coloured badges and the row colour the sector computes. A click opens the record; the context
/// menu and the Delete key delete through the framework, so the delete hooks run.
/// </summary>
sealed class ListeGorunumu : DockPanel
{
    readonly Uygulama app;
    readonly VarlikTanimi v;
    /// <summary>
    /// Filled once in the constructor and passed to app.Listele on every Yenile, so each refresh
    /// keeps the list's filter.
    /// </summary>
    readonly Kosul kosul = new();
    readonly List<AlanTanimi> sutunlar;
    readonly DataGrid tablo;
    readonly TextBlock sayi = UiBuilder.Yazi("", true, 12.5);
    readonly UIElement bos;

    /// <summary>The header buttons: a new record, preset with the list's filter.</summary>
    public List<UIElement> Aksiyonlar { get; } = [];

    // A row as the grid binds it: cell texts, badge colours (null: plain text) and the row tint.
    sealed record Satir(Kayit Kayit, string[] Hucreler, Brush?[] Zeminler, Brush[] Yazilar, Brush? Arka);

    public ListeGorunumu(Uygulama app, VarlikTanimi v, IReadOnlyList<KeyValuePair<string, string>> filtre)
    {
        this.app = app;
        this.v = v;
        foreach (var (alan, deger) in filtre) kosul[alan] = deger;
        // Without a list definition the first six field keys are used; names v.Alan cannot resolve
        // are dropped, so four listed names with one unknown give three columns.
        sutunlar = (v.Liste.Count > 0 ? v.Liste : v.Alanlar.Keys.Take(6)).Select(a => v.Alan(a)).OfType<AlanTanimi>().ToList();

        // The button needs both write permission and an editable form; the filter pairs go to the
        // new record so it starts with the filter's values.
        if (app.Kimlik.Izin(v.Ad, "yaz") && FormPenceresi.Duzenlenebilir(v))
            Aksiyonlar.Add(UiBuilder.Buton(FormPenceresi.YeniBasligi(v), "ana", "ekle",
                () => Gezgin.YeniKayit(v.Ad, filtre)));

        // The filter in words, with a way back to the whole list.
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The count is docked right and added first, so the filter row added after it fills the
        // remaining width.
        DockPanel.SetDock(sayi, Dock.Right);
        ust.Children.Add(sayi);
        if (filtre.Count > 0)
            ust.Children.Add(UiBuilder.Yatay(8,
                [UiBuilder.Yazi("Filtre:", true, 12.5), .. filtre.Select(f => (UIElement)UiBuilder.Rozet(
                    $"{v.Alan(f.Key)?.Etiket ?? f.Key}: {app.Goster(v.Ad, f.Key, f.Value)}", "mavi", true)),
                 UiBuilder.Baglanti("Tümünü göster", () => Gezgin.Liste(v.Ad))]));
        DockPanel.SetDock(ust, Dock.Top);
        Children.Add(ust);

        tablo = TabloKur();
        bos = UiBuilder.Bos(filtre.Count > 0 ? "Bu filtreye uyan kayıt yok." : "Henüz kayıt yok.", "liste");
        // The grid and the empty message share one Grid cell and overlap; Yenile shows the message
        // only when there are no rows.
        var kart = UiBuilder.Kart(new Grid { Children = { tablo, bos } }, padding: new Thickness(4));
        Children.Add(kart);
        // Called last because it uses tablo, sayi and bos, which must all exist by then.
        Yenile();
    }

    /// <summary>
    /// App.Goster for many rows of one entity. A relation's name costs a query and rows repeat the
    /// same few related records, so each name is read once per drawing.
    /// </summary>
    internal static Func<AlanTanimi, object?, string> Gosterici(Uygulama app, string varlik)
    {
        // The cache belongs to one returned function, and Yenile asks for a new one on each
        // refresh, so renamed related records show correctly on the next drawing.
        var adlar = new Dictionary<(string, string), string>();
        return (a, d) =>
        {
            if (a.Tur != "iliski") return app.Goster(varlik, a.Ad, d);
            // The key includes the field name, so the same value text under two relation fields is
            // looked up separately.
            var anahtar = (a.Ad, Cevir.Metin(d));
            // On a miss, the assignment stores the name and also returns it.
            return adlar.TryGetValue(anahtar, out var ad) ? ad : adlar[anahtar] = app.Goster(varlik, a.Ad, d);
        };
    }

    public void Yenile()
    {
        // Fetched once per refresh; it is the text brush for cells whose value has no colour.
        var metin = (Brush)FindResource("TextBrush");
        var goster = Gosterici(app, v.Ad);
        var satirlar = app.Listele(v.Ad, kosul).Select(k =>
        {
            var n = sutunlar.Count;
            var (hucre, zemin, yazi) = (new string[n], new Brush?[n], new Brush[n]);
            for (var i = 0; i < n; i++)
            {
                var a = sutunlar[i];
                // Visibility is checked per record because App.Gorunur takes the record; a hidden
                // field gets an empty text.
                hucre[i] = app.Gorunur(v.Ad, a, k) ? goster(a, k[a.Ad]) : "";
                // The colour is looked up by the stored value's text, not its shown label; a value
                // without an entry gives null.
                var renk = a.Renkler?.GetValueOrDefault(k.Metin(a.Ad));
                // A null colour leaves the box without a background and the text plain; "kirmizi"
                // gives a light red box with strong red text.
                zemin[i] = renk is null ? null : Tema.Zemin(renk);
                yazi[i] = renk is null ? metin : Tema.Renk(renk);
            }
            // The sector's colour name for the whole row; null leaves the row untinted.
            var arka = app.Davranis.SatirRengiHesapla(v.Ad, k, app);
            return new Satir(k, hucre, zemin, yazi, arka is null ? null : Tema.Zemin(arka));
        }).ToList();
        tablo.ItemsSource = satirlar;
        sayi.Text = $"{satirlar.Count} kayıt";
        bos.Visibility = satirlar.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    DataGrid TabloKur()
    {
        var g = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserSortColumns = false, CanUserReorderColumns = false, SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, MinRowHeight = 36, FontSize = 13,
        };
        g.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");

        var baslik = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        baslik.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("HeaderBrush")));
        baslik.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("MutedBrush")));
        baslik.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        baslik.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
        baslik.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        g.ColumnHeaderStyle = baslik;

        // Selection shows as the hover tint instead of the system blue, which would hide the row colours.
        var hucre = new Style(typeof(DataGridCell));
        hucre.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // Removes the dotted focus rectangle that would otherwise be drawn over the cell.
        hucre.Setters.Add(new Setter(FocusVisualStyleProperty, null));
        var secili = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        secili.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("RowHoverBrush")));
        hucre.Triggers.Add(secili);
        g.CellStyle = hucre;

        var satir = new Style(typeof(DataGridRow));
        // Each row takes its background from the Arka brush of the Satir it shows.
        satir.Setters.Add(new Setter(Control.BackgroundProperty, new Binding(nameof(Satir.Arka))));
        satir.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        g.RowStyle = satir;

        // Column i binds to index i of the Satir arrays, so the order here must match the order
        // Yenile fills them.
        for (var i = 0; i < sutunlar.Count; i++) g.Columns.Add(Sutun(sutunlar[i], i));

        // The row marks the press handled while selecting, so the release is listened to even then.
        g.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            // Releases over the header or the empty area find no row and do nothing.
            if (SatirBul(e.OriginalSource) is { } s) Gezgin.Ac(v.Ad, s.Kayit.Id);
        }), true);
        g.PreviewKeyDown += (_, e) =>
        {
            if (g.SelectedItem is not Satir s) return;
            if (e.Key == Key.Enter) Gezgin.Ac(v.Ad, s.Kayit.Id);
            else if (e.Key == Key.Delete && app.Kimlik.Izin(v.Ad, "yaz")) KayitPenceresi.Sil(app, v, s.Kayit);
            else return;
            e.Handled = true;
        };
        // The menu is attached only with write permission, so without it there is no menu at all,
        // not even "Aç".
        if (app.Kimlik.Izin(v.Ad, "yaz"))
        {
            Satir? sagTik = null;
            var menu = new ContextMenu();
            void Oge(string baslik, Action<Satir> yap)
            {
                var m = new MenuItem { Header = baslik };
                m.Click += (_, _) => { if (sagTik is not null) yap(sagTik); };
                menu.Items.Add(m);
            }
            Oge("Aç", s => Gezgin.Ac(v.Ad, s.Kayit.Id));
            if (FormPenceresi.Duzenlenebilir(v)) Oge("Düzenle", s => Gezgin.Duzenle(v.Ad, s.Kayit.Id));
            Oge("Sil", s => KayitPenceresi.Sil(app, v, s.Kayit));
            g.ContextMenu = menu;
            g.ContextMenuOpening += (_, e) =>
            {
                // Opening over anything but a row cancels the menu; on a row, selecting it shows
                // which record the items act on.
                sagTik = SatirBul(e.OriginalSource);
                if (sagTik is null) e.Handled = true;
                else g.SelectedItem = sagTik;
            };
        }
        return g;
    }

    static Satir? SatirBul(object kaynak)
    {
        // VisualTreeHelper.GetParent requires a Visual, so elements such as text runs are climbed
        // through their logical parent instead.
        for (var d = kaynak as DependencyObject; d is not null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is DataGridRow r) return r.Item as Satir;
        return null;
    }

    // A cell is a text in a rounded box; the box is coloured only for a choice that has a colour.
    static DataGridTemplateColumn Sutun(AlanTanimi a, int i)
    {
        var yazi = new FrameworkElementFactory(typeof(TextBlock));
        yazi.SetBinding(TextBlock.TextProperty, new Binding($"{nameof(Satir.Hucreler)}[{i}]"));
        yazi.SetBinding(TextBlock.ForegroundProperty, new Binding($"{nameof(Satir.Yazilar)}[{i}]"));
        yazi.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var kutu = new FrameworkElementFactory(typeof(Border));
        kutu.SetBinding(Border.BackgroundProperty, new Binding($"{nameof(Satir.Zeminler)}[{i}]"));
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        kutu.SetValue(Border.PaddingProperty, new Thickness(8, 2, 8, 2));
        kutu.SetValue(MarginProperty, new Thickness(2, 4, 2, 4));
        kutu.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // Numeric fields sit on the right so their digits line up.
        kutu.SetValue(HorizontalAlignmentProperty, FormPenceresi.Sayisal(a) ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        kutu.AppendChild(yazi);
        // Wide fields get two star shares: with one wide and two plain columns, the wide one takes
        // half the width, never below 70.
        return new DataGridTemplateColumn
        {
            Header = a.Etiket,
            CellTemplate = new DataTemplate { VisualTree = kutu },
            Width = new DataGridLength(FormPenceresi.Genis(a) ? 2 : 1, DataGridLengthUnitType.Star),
            MinWidth = 70,
        };
    }
}
