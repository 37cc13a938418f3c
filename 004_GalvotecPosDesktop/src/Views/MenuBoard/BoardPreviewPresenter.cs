/*
 * Renders a menu board scene as a WPF element tree inside a Border, used both as an aspect-fitted
 * editor preview and as a rotated broadcast output. Assigning Model or ShowOutput calls Rebuild.
 * Rebuild first loads the theme brushes into the instance fields through UseTheme, then has
 * BuildBoard build a board at a fixed pixel size of 1080×1920 or 1920×1080. BuildBoard chooses the
 * media, featured, grid or list body and stacks it between a header row and a footer row. Text,
 * Badge, Hero and Initials are shared by all the builders and read the brush fields, so UseTheme
 * must run before any building starts.
 */
using System;
using System.Linq;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using static Galvotec.Pos.Desktop.Domain.MenuBoardRules;

namespace Galvotec.Pos.Desktop.Views.MenuBoard;

/// <summary>
/// Editor önizlemesi ile yayın çıktısı AYNI ağacı çizer.
/// <see cref="ShowOutput"/> false ise saf oran önizlemesidir (en-boy tam
/// sığar); true ise yayın çıktısıdır — dikey ekranda 90°/270° dönüşle,
/// gerçek çözünürlükte çizilir (Viewbox ile aynı ağaca ölçeklenir).
/// </summary>
public sealed class BoardPreviewPresenter : System.Windows.Controls.Border
{
    /// <summary>
    /// Changing this value to a different model runs Rebuild on the presenter that owns it. Null is
    /// the default and clears the content.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ModelProperty =
        System.Windows.DependencyProperty.Register(nameof(Model), typeof(BoardPreviewModel),
            typeof(BoardPreviewPresenter), new System.Windows.PropertyMetadata(null, (d, _) => ((BoardPreviewPresenter)d).Rebuild()));

    /// <summary>
    /// Both property callbacks go through the same Rebuild, so switching between preview and output
    /// mode rebuilds the whole tree from the current Model.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ShowOutputProperty =
        System.Windows.DependencyProperty.Register(nameof(ShowOutput), typeof(bool),
            typeof(BoardPreviewPresenter), new System.Windows.PropertyMetadata(false, (d, _) => ((BoardPreviewPresenter)d).Rebuild()));

    public BoardPreviewModel? Model
    {
        get => (BoardPreviewModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public bool ShowOutput
    {
        get => (bool)GetValue(ShowOutputProperty);
        set => SetValue(ShowOutputProperty, value);
    }

    /// <summary>
    /// Freezing makes the brush read-only, which lets WPF share it without tracking changes. Every
    /// brush built in UseTheme goes through this call.
    /// </summary>
    private static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Parses a colour string with the standard ColorConverter and returns a frozen solid brush. A
    /// string that cannot be parsed throws here, before any element is built.
    /// </summary>
    private static System.Windows.Media.Brush Solid(string hex)
        => Freeze(new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)));

    /// <summary>Aktif görünüm firçaları. Rebuild başında bir kez doldurulur;
    /// her sahne o anki tonu okur.</summary>
    private void UseTheme(BoardTheme theme)
    {
        // The fields below start with fixed default colours in their declarations, and each
        // Rebuild replaces all of them here. Worst, Card and Panel all come from the same Card
        // token, so they are always the same colour.
        BoardThemeTokens v = MenuBoardThemes.Of(theme);
        Ink = Solid(v.Text);
        Title = Solid(v.Title);
        Muted = Solid(v.Muted);
        Faint = Solid(v.BandText);
        Disabled = Solid(v.Struck);
        AccentInk = Solid(v.Accent);
        AccentLight = Solid(v.Price);
        OldPrice = Solid(v.OldPrice);
        Line = Solid(v.Line);
        Line2 = Solid(v.CardLine);
        CatLine = Solid(v.CatLine);
        BadgeBg = Solid(v.BadgeBg);
        BadgeText = Solid(v.BadgeText);
        SoldBg = Solid(v.SoldBg);
        SoldText = Solid(v.SoldText);
        Band = Solid(v.Band);
        Worst = Solid(v.Card);
        Card = Solid(v.Card);
        Photo = Solid(v.Photo);
        Panel = Solid(v.Card);
        Mono = Solid(v.Mono);
        // A single colour is used when both background tokens are equal. Otherwise a linear
        // gradient at a 90° angle runs from Bg at the top to Bg2 at the bottom.
        Stage = v.Bg == v.Bg2
            ? Solid(v.Bg)
            : Freeze(new System.Windows.Media.LinearGradientBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(v.Bg),
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(v.Bg2), 90));
    }

    /// <summary>
    /// Each read looks the resource up again from this element, falling back to the application
    /// resources. When the key is not found, a new default family is created.
    /// </summary>
    private System.Windows.Media.FontFamily UiFont =>
        TryFindResource("Lk.Font.Family.Ui") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI");

    private System.Windows.Media.FontFamily DisplayFont =>
        TryFindResource("Lk.Font.Family.Display") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI");

    /// <summary>
    /// These defaults are only visible if something draws before the first UseTheme call. Rebuild
    /// always calls UseTheme before building, so every rendered board uses theme colours.
    /// </summary>
    private System.Windows.Media.Brush Ink = System.Windows.Media.Brushes.White;
    private System.Windows.Media.Brush Title = System.Windows.Media.Brushes.White;
    private System.Windows.Media.Brush Muted = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush Faint = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush Disabled = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush AccentInk = System.Windows.Media.Brushes.Gold;
    private System.Windows.Media.Brush AccentLight = System.Windows.Media.Brushes.Gold;
    private System.Windows.Media.Brush OldPrice = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush Line = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush Line2 = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush CatLine = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush BadgeBg = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush BadgeText = System.Windows.Media.Brushes.White;
    private System.Windows.Media.Brush SoldBg = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush SoldText = System.Windows.Media.Brushes.White;
    private System.Windows.Media.Brush Band = System.Windows.Media.Brushes.Black;
    private System.Windows.Media.Brush Worst = System.Windows.Media.Brushes.Navy;
    private System.Windows.Media.Brush Stage = System.Windows.Media.Brushes.Navy;
    private System.Windows.Media.Brush Card = System.Windows.Media.Brushes.Navy;
    private System.Windows.Media.Brush Photo = System.Windows.Media.Brushes.Black;
    private System.Windows.Media.Brush Panel = System.Windows.Media.Brushes.Navy;
    private System.Windows.Media.Brush Mono = System.Windows.Media.Brushes.Gray;

    public BoardPreviewPresenter()
    {
        // Clipping keeps the scaled or rotated board from painting outside the presenter's bounds.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    private void Rebuild()
    {
        // Without a model there is nothing to draw, so the old tree is dropped rather than left
        // showing a stale board.
        if (Model is null)
        {
            Child = null;
            return;
        }

        UseTheme(Model.Theme);
        bool portrait = Model.Orientation == ScreenOrientation.Portrait;
        // Preview mode: the board is built at the target screen's pixel size and Viewbox scales it
        // uniformly. For example, a portrait model gives a 1080×1920 board that keeps its 9:16
        // shape in any container.
        if (!ShowOutput)
        {
            Child = new System.Windows.Controls.Viewbox
            {
                // Hedef ekranın en-boy oranında tam sığar.
                Stretch = System.Windows.Media.Stretch.Uniform,
                Child = BuildBoard(Model, portrait ? 1080 : 1920, portrait ? 1920 : 1080),
            };
            return;
        }

        // Yayın çıktısı yalnız dikey ekranda 90°/270° dönüşle çizilir;
        // başka her birleşimde pano boş kalır.
        int rotation = Model.Rotation;
        // Landscape boards, and portrait boards with any rotation other than 90 or 270 (including
        // 0 and 180), end here with an empty child.
        if (!portrait || rotation is not (90 or 270))
        {
            Child = null;
            return;
        }

        var canvas = BuildBoard(Model, 1080, 1920);
        // LayoutTransform, unlike RenderTransform, takes part in measuring. A 1080×1920 board
        // turned 90° therefore reports a 1920×1080 footprint, and the Viewbox fits that rotated
        // shape.
        canvas.LayoutTransform = new System.Windows.Media.RotateTransform(Model.Rotation);
        Child = new System.Windows.Controls.Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, Child = canvas };
    }

    private System.Windows.FrameworkElement BuildBoard(BoardPreviewModel m, double w, double h)
    {
        // Header height depends on orientation: 170 for portrait, 150 for landscape. The middle
        // row takes all the remaining height.
        bool portrait = m.Orientation == ScreenOrientation.Portrait;
        var root = new System.Windows.Controls.Grid { Width = w, Height = h, Background = Stage };

        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(portrait ? 170 : 150) });
        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        {
            Height = new System.Windows.GridLength(m.Kind is SceneKind.Image or SceneKind.Video ? 0 : 64),
        });

        // The media element spans all three rows and the method returns early, so image and video
        // scenes get no header or footer.
        if (m.Kind is SceneKind.Image or SceneKind.Video)
        {
            var media = Media(m);
            System.Windows.Controls.Grid.SetRowSpan(media, 3);
            root.Children.Add(media);
            return root;
        }

        var header = Header(m, portrait);
        root.Children.Add(header);

        // Featured takes precedence over IsGrid; any scene that is neither falls through to the
        // list layout.
        var body = m.Kind == SceneKind.Featured ? Featured(m, portrait)
            : m.IsGrid ? GridBoard(m, portrait)
            : ListBoard(m, portrait);
        System.Windows.Controls.Grid.SetRow(body, 1);
        root.Children.Add(body);

        var footer = Footer(m);
        System.Windows.Controls.Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>
    /// Null text becomes an empty string and the UI font is the default. The ellipsis trimming
    /// keeps long labels on one line, so callers that need wrapping must turn it off themselves.
    /// </summary>
    private System.Windows.Controls.TextBlock Text(string text, double size, System.Windows.Media.Brush brush,
        System.Windows.FontWeight weight, System.Windows.Media.FontFamily? font = null)
        => new()
        {
            Text = text ?? "",
            FontSize = size,
            Foreground = brush,
            FontWeight = weight,
            FontFamily = font ?? UiFont,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        };

    private System.Windows.FrameworkElement Header(BoardPreviewModel m, bool portrait)
    {
        // In a DockPanel, docked children must be added before the last child that fills the rest.
        // For this reason the right-docked info text is added first and the name block second.
        var head = new System.Windows.Controls.DockPanel
        {
            Margin = portrait ? new System.Windows.Thickness(56, 56, 56, 0) : new System.Windows.Thickness(64, 44, 64, 0),
            LastChildFill = true,
        };
        // Empty parts are dropped before joining, so no separator dangles. For example, Title
        // "Kahvaltı" with an empty WindowText gives "KAHVALTI".
        var info = Text(string.Join(" · ", new[] { m.Title, m.WindowText }.Where(s => !string.IsNullOrEmpty(s))).ToUpper(Money.Turkish),
            portrait ? 20 : 22, AccentInk, System.Windows.FontWeights.Bold);
        info.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.DockPanel.SetDock(info, System.Windows.Controls.Dock.Right);
        head.Children.Add(info);

        var logo = new System.Windows.Controls.Border
        {
            Width = 58, Height = 58,
            CornerRadius = new System.Windows.CornerRadius(12),
            Background = Worst, BorderBrush = Line2, BorderThickness = new System.Windows.Thickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = Initials(m.BusinessName), Foreground = AccentInk, FontSize = 26,
                FontWeight = System.Windows.FontWeights.Bold, FontFamily = DisplayFont,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        var name = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        name.Children.Add(logo);
        var businessName = Text(m.BusinessName, 54, Title, System.Windows.FontWeights.SemiBold, DisplayFont);
        businessName.Margin = new System.Windows.Thickness(24, 0, 24, 0);
        businessName.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        name.Children.Add(businessName);
        head.Children.Add(name);
        return head;
    }

    /// <summary>
    /// Splits only on spaces and takes the first character of at most two words. For example,
    /// "Kahve Dünyası Cafe" gives "KD".
    /// </summary>
    private static string Initials(string name)
    {
        // İlk iki sözcüğün baş harfleri; hiç harf yoksa "L".
        var letters = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
            .Select(w => w[0]).ToArray();
        // A name made only of spaces yields no letters, so the fixed fallback is used instead.
        string source = letters.Length > 0 ? new string(letters) : "L";

        // Türkçe büyük harf kuralı (i → İ).
        return source.ToUpper(Money.Turkish);
    }

    private System.Windows.FrameworkElement Footer(BoardPreviewModel m)
    {
        // The clock is docked right before the ticker is added, so the ticker fills the remaining
        // width and is trimmed with an ellipsis.
        var foot = new System.Windows.Controls.DockPanel { Background = Band, LastChildFill = true };
        // The time is read once while the footer is built. It changes only when Rebuild runs
        // again.
        var date = Text(DateTime.Now.ToString("HH:mm"), 26, Faint, System.Windows.FontWeights.SemiBold);
        date.Margin = new System.Windows.Thickness(32, 0, 64, 0);
        date.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.DockPanel.SetDock(date, System.Windows.Controls.Dock.Right);
        foot.Children.Add(date);

        var ticker = Text(m.Ticker, 26, Faint, System.Windows.FontWeights.Medium);
        ticker.Margin = new System.Windows.Thickness(64, 0, 0, 0);
        ticker.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        foot.Children.Add(ticker);
        return foot;
    }

    private System.Windows.FrameworkElement ListBoard(BoardPreviewModel m, bool portrait)
    {
        var panel = new System.Windows.Controls.DockPanel
        {
            Margin = portrait ? new System.Windows.Thickness(56, 8, 56, 40) : new System.Windows.Thickness(64, 10, 64, 36),
            LastChildFill = true,
        };
        // In portrait the hero card sits above the columns with a bottom gap. In landscape it sits
        // to their right with a left gap. In both cases it is added before the columns so that the
        // columns fill what is left.
        if (m.Hero is { } hero)
        {
            var card = Hero(hero, m.Title, portrait, false);
            System.Windows.Controls.DockPanel.SetDock(card, portrait ? System.Windows.Controls.Dock.Top : System.Windows.Controls.Dock.Right);
            card.Margin = portrait ? new System.Windows.Thickness(0, 0, 0, 36) : new System.Windows.Thickness(40, 0, 0, 0);
            panel.Children.Add(card);
        }

        var columns = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = Math.Max(1, m.Columns.Count), Rows = 1, VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        foreach (var col in m.Columns)
        {
            // Every column, including the last, gets a 44-pixel right margin.
            var colPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 44, 0) };
            foreach (var cat in col)
            {
                colPanel.Children.Add(new System.Windows.Controls.Border
                {
                    BorderBrush = CatLine, BorderThickness = new System.Windows.Thickness(0, 0, 0, 2), Padding = new System.Windows.Thickness(0, 0, 0, 14),
                    Child = Text(cat.Name.ToUpper(Money.Turkish), portrait ? 28 : 26, AccentInk, System.Windows.FontWeights.Bold),
                });
                foreach (var item in cat.Items)
                    colPanel.Children.Add(Item(item, portrait));
                // The empty Border only adds a 26-pixel gap after each category.
                colPanel.Children.Add(new System.Windows.Controls.Border { Height = 26 });
            }
            columns.Children.Add(colPanel);
        }
        panel.Children.Add(columns);
        return panel;
    }

    private System.Windows.FrameworkElement Item(BoardItem i, bool portrait)
    {
        // Despite its name, padding holds the font size used for both the item name and the price:
        // 40 in portrait, 36 in landscape.
        int padding = portrait ? 40 : 36;
        var row = new System.Windows.Controls.Grid();
        // The star column gives the name all the width that the auto-sized price column does not
        // need, so the price is never trimmed and the name wraps.
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var name = Text(i.Name, padding, i.SoldOut ? Disabled : Ink, System.Windows.FontWeights.Bold);
        name.TextWrapping = System.Windows.TextWrapping.Wrap;
        name.TextTrimming = System.Windows.TextTrimming.None;
        if (i.SoldOut) name.TextDecorations = System.Windows.TextDecorations.Strikethrough;
        var label = new System.Windows.Controls.WrapPanel();
        label.Children.Add(name);
        // The name and the badge share a WrapPanel, so the badge moves under a long name instead
        // of overlapping the price.
        if (i.SoldOut) label.Children.Add(Badge("TÜKENDİ", SoldBg, SoldText));
        row.Children.Add(label);

        var price = Text(MenuBoardRules.Price(i.Price), padding, i.SoldOut ? Disabled : Ink, System.Windows.FontWeights.Bold);
        if (i.SoldOut) price.TextDecorations = System.Windows.TextDecorations.Strikethrough;
        price.Margin = new System.Windows.Thickness(20, 0, 0, 0);
        System.Windows.Controls.Grid.SetColumn(price, 1);
        row.Children.Add(price);

        var block = new System.Windows.Controls.StackPanel();
        block.Children.Add(row);
        // The description keeps the default single-line ellipsis trimming from Text, unlike the
        // wrapping name above it.
        if (i.Description is { } line)
        {
            var desc = Text(line, 22, Muted, System.Windows.FontWeights.Medium);
            desc.Margin = new System.Windows.Thickness(0, 4, 0, 0);
            block.Children.Add(desc);
        }

        return new System.Windows.Controls.Border
        {
            BorderBrush = Line, BorderThickness = new System.Windows.Thickness(0, 0, 0, 1), Padding = new System.Windows.Thickness(0, 15, 0, 14), Child = block,
        };
    }

    /// <summary>
    /// Used by the list and grid layouts. The fixed left margin spaces the badge away from a
    /// preceding name; GridBoard overrides this margin.
    /// </summary>
    private System.Windows.Controls.Border Badge(string text, System.Windows.Media.Brush bg, System.Windows.Media.Brush fg)
        => new()
        {
            Background = bg, CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(10, 3, 10, 3),
            Margin = new System.Windows.Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock { Text = text, Foreground = fg, FontSize = 15, FontWeight = System.Windows.FontWeights.Bold, FontFamily = UiFont },
        };

    private System.Windows.Controls.Border Hero(BoardItem p, string eyebrow, bool portrait, bool large)
    {
        var layout = new System.Windows.Controls.Grid();
        // Three arrangements: small portrait puts photo and text side by side at 52:48, large
        // landscape uses columns at 58:42, and the other cases stack them. Large portrait stacks
        // at 58:42 star rows. Small landscape puts a 400-pixel photo above a text row that takes
        // the rest.
        if (portrait && !large)
        {
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(52, System.Windows.GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(48, System.Windows.GridUnitType.Star) });
        }
        else if (large && !portrait)
        {
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(58, System.Windows.GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(42, System.Windows.GridUnitType.Star) });
        }
        else
        {
            layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = large ? new System.Windows.GridLength(58, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(400) });
            layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = large ? new System.Windows.GridLength(42, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        }

        // The photo area shows the product's initials in the monospace colour rather than a
        // picture.
        var photo = new System.Windows.Controls.Border
        {
            Background = Photo,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = Initials(p.Name), FontSize = large ? 160 : 96, Foreground = Mono,
                FontFamily = DisplayFont,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        layout.Children.Add(photo);

        var body = new System.Windows.Controls.StackPanel
        {
            Margin = large ? new System.Windows.Thickness(64) : new System.Windows.Thickness(34, 34, 34, 30), VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // The eyebrow is the scene title; a title that is null, empty or only whitespace leaves it
        // out.
        if (!string.IsNullOrWhiteSpace(eyebrow))
            body.Children.Add(Text(eyebrow.ToUpper(Money.Turkish), large ? 26 : 20, AccentInk, System.Windows.FontWeights.Bold));
        var name = Text(p.Name, large ? 76 : 46, Title, System.Windows.FontWeights.Bold);
        name.TextWrapping = System.Windows.TextWrapping.Wrap;
        name.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        body.Children.Add(name);

        if (p.Description is { } descLine)
        {
            var desc = Text(descLine, large ? 34 : 24, Muted, System.Windows.FontWeights.Medium);
            desc.TextWrapping = System.Windows.TextWrapping.Wrap;
            body.Children.Add(desc);
        }

        // A sold-out hero price only switches to the disabled brush; unlike list rows, it gets no
        // strikethrough.
        var price = Text(MenuBoardRules.Price(p.Price), large ? 150 : 104, p.SoldOut ? Disabled : AccentLight, System.Windows.FontWeights.SemiBold, DisplayFont);
        price.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        body.Children.Add(price);

        // This condition repeats the column cases of the layout above, so the body always goes
        // into the second cell, whether that cell is a column or a row.
        if (portrait && !large || (large && !portrait))
            System.Windows.Controls.Grid.SetColumn(body, 1);
        else
            System.Windows.Controls.Grid.SetRow(body, 1);
        layout.Children.Add(body);

        // Only the small landscape card gets a fixed 600-pixel width, because it is docked to the
        // right. Only the small portrait card gets a fixed 560-pixel height, because it is docked
        // to the top. All other cases size to the panel.
        return new System.Windows.Controls.Border
        {
            Width = portrait | large ? double.NaN : 600, Height = portrait && !large ? 560 : double.NaN,
            CornerRadius = new System.Windows.CornerRadius(24), ClipToBounds = true, Background = Card, BorderBrush = Line2, BorderThickness = new System.Windows.Thickness(1),
            Child = layout,
        };
    }

    private System.Windows.FrameworkElement Featured(BoardPreviewModel m, bool portrait)
    {
        // Without a hero, an empty Border still fills the body row, so BuildBoard always has an
        // element to place.
        if (m.Hero is not { } item) return new System.Windows.Controls.Border();
        var hero = Hero(item, m.Title, portrait, true);
        // These margins match the list layout, so a featured card lines up with where list content
        // would be.
        hero.Margin = portrait ? new System.Windows.Thickness(56, 8, 56, 40) : new System.Windows.Thickness(64, 10, 64, 36);
        return hero;
    }

    private System.Windows.FrameworkElement GridBoard(BoardPreviewModel m, bool portrait)
    {
        // The column and row counts come from MenuBoardRules for the orientation and are fixed
        // whatever the number of items. Each item fills the next cell from left to right, row by
        // row.
        var (columns, rows) = MenuBoardRules.GridShape(m.Orientation);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = columns, Rows = rows, Margin = portrait ? new System.Windows.Thickness(42, 0, 42, 26) : new System.Windows.Thickness(50, 0, 50, 22) };

        foreach (var i in m.GridItems)
        {
            var inner = new System.Windows.Controls.Grid();
            inner.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            inner.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            inner.Children.Add(new System.Windows.Controls.Border
            {
                Background = Photo,
                Child = new System.Windows.Controls.TextBlock { Text = Initials(i.Name), FontSize = 72, Foreground = Mono, FontFamily = DisplayFont, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
            });
            var info = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(22, 18, 22, 20) };
            var price = Text(MenuBoardRules.Price(i.Price), portrait ? 36 : 32, i.SoldOut ? Disabled : AccentLight, System.Windows.FontWeights.Bold);
            // The price is docked right before the name is added, so the name takes the remaining
            // width and is trimmed first.
            System.Windows.Controls.DockPanel.SetDock(price, System.Windows.Controls.Dock.Right);
            info.Children.Add(price);
            var name = Text(i.Name, portrait ? 36 : 32, i.SoldOut ? Disabled : Ink, System.Windows.FontWeights.Bold);
            if (i.SoldOut)
            {
                name.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                price.TextDecorations = System.Windows.TextDecorations.Strikethrough;
            }
            info.Children.Add(name);
            System.Windows.Controls.Grid.SetRow(info, 1);
            inner.Children.Add(info);
            // The badge goes into the tile grid without a row setting, so it sits in the photo
            // row. Because it is added last, it draws above the photo in the top-left corner.
            if (i.SoldOut)
            {
                var badge = Badge("TÜKENDİ", SoldBg, SoldText);
                badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                badge.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                badge.Margin = new System.Windows.Thickness(16);
                inner.Children.Add(badge);
            }
            grid.Children.Add(new System.Windows.Controls.Border { Margin = new System.Windows.Thickness(14), CornerRadius = new System.Windows.CornerRadius(20), ClipToBounds = true, Background = Panel, BorderBrush = Line2, BorderThickness = new System.Windows.Thickness(1), Child = inner });
        }
        return grid;
    }

    private System.Windows.FrameworkElement Media(BoardPreviewModel m)
    {
        if (m.MediaImage is { } image)
        {
            // The grid's Stage background shows through wherever the image does not cover the
            // area.
            var media = new System.Windows.Controls.Grid { ClipToBounds = true, Background = Stage };
            media.Children.Add(new System.Windows.Controls.Image
            {
                Source = image,
                Stretch = m.MediaContain ? System.Windows.Media.Stretch.Uniform : System.Windows.Media.Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            // Video scenes with an image still show only that image, with a caption label in the
            // bottom-left corner.
            if (m.Kind == SceneKind.Video)
            {
                media.Children.Add(new System.Windows.Controls.Border
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    Margin = new System.Windows.Thickness(40),
                    Padding = new System.Windows.Thickness(22, 10, 22, 10),
                    Background = Panel, CornerRadius = new System.Windows.CornerRadius(14),
                    Child = Text("Video · " + m.MediaName, 34, Title, System.Windows.FontWeights.SemiBold),
                });
            }
            return media;
        }

        // Goruntunun kendisi degil, ne gosterilecegini anlatan hafif kart.
        var inner = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The glyph comes from the icon font named below and depends on whether the scene is a
        // video.
        inner.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = m.Kind == SceneKind.Video ? "\uE714" : "\uEB9F",
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 160, Foreground = AccentInk, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        var mediaName = Text(m.MediaName, 48, Title, System.Windows.FontWeights.SemiBold);
        mediaName.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        mediaName.Margin = new System.Windows.Thickness(0, 24, 0, 0);
        inner.Children.Add(mediaName);
        // When contain mode is set, a note says the file was not prepared for this orientation and
        // will be fitted with margins.
        if (m.MediaContain)
        {
            var note = Text("Dosya bu yöne göre hazırlanmamış: kenar boşluklu sığdırılır", 30, Muted, System.Windows.FontWeights.Medium);
            note.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            inner.Children.Add(note);
        }
        return new System.Windows.Controls.Border { Background = Stage, Child = inner };
    }
}
