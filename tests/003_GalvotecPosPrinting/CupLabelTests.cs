using Galvotec.Pos.Printing.Labels;

namespace Galvotec.Tests.Printing;

public class CupLabelTests
{
    [Fact]
    public void Cup_label_renders_to_a_bitmap_of_the_label_size_with_its_texts()
    {
        var data = new CupLabelData
        {
            CustomerName = "Ayşe",
            DrinkName = "Buzlu Latte",
            Options = ["Büyük", "Yulaf sütü"],
            OrderNo = 27,
            SentAt = new DateTimeOffset(2025, 3, 14, 9, 5, 0, TimeSpan.Zero),
            Count = 2,
            BusinessName = "Köşe",
            Temperature = CupTemperature.Cold,
        };
        var layout = new CupLabelLayout { WidthMm = 50, HeightMm = 30, Dpi = 203 };

        var rendering = CupLabelRenderer.RenderDetailed(data, layout);

        Assert.Equal((400, 240), (rendering.Bitmap.Width, rendering.Bitmap.Height));
        Assert.Contains(rendering.Texts, t => t.Role == "name" && t.Text == "Ayşe");
        Assert.Contains(rendering.Texts, t => t.Role == "badge" && t.Text == "1/2");
        var ink = rendering.Bitmap.InkBounds();
        Assert.NotNull(ink);
        // Every text box was drawn inside the label and left ink on it.
        Assert.All(rendering.Texts, t => Assert.True(t.Left >= 0 && t.Right <= 400 && t.Top >= 0 && t.Bottom <= 240, t.Text));
        Assert.True(rendering.Bitmap.BlackCount() > 2000);
    }
}
