using System.Drawing;
using RentaNo;
using Xunit;

public class OrbTests
{
    static Bitmap Paint(string frame, float alpha)
    {
        var bitmap = new Bitmap(96, 96);
        using (Graphics g = Graphics.FromImage(bitmap)) OrbPainter.Paint(g, frame, alpha);
        return bitmap;
    }

    static int Painted(Bitmap bitmap)
    {
        int n = 0;
        for (int x = 0; x < bitmap.Width; x++)
            for (int y = 0; y < bitmap.Height; y++)
                if (bitmap.GetPixel(x, y).A > 0) n++;
        return n;
    }

    [Fact]
    public void RunsTheScriptsAndPaintsFramesThatMove()
    {
        OrbEngine orb = OrbEngine.TryCreate("", 96, true, false, 1f);
        Assert.Equal("0", orb.State);
        string first = orb.Step(16);
        Assert.NotEqual(first, orb.Step(500));
        Assert.True(Painted(Paint(first, 1f)) > 1000);
    }

    [Fact]
    public void StartsAtStateFollowsTheThemeAndHoldsStillWhenReduced()
    {
        string dark = OrbEngine.TryCreate("", 96, true, false, 1f).Step(5016);
        OrbEngine resumed = OrbEngine.TryCreate("5000", 96, true, false, 1f);
        Assert.Equal("5000", resumed.State);
        Assert.Equal(dark, resumed.Step(16));
        Assert.NotEqual(dark, OrbEngine.TryCreate("5000", 96, false, false, 1f).Step(16));
        OrbEngine reduced = OrbEngine.TryCreate("soon", 96, true, true, 1f);
        Assert.Equal("0", reduced.State);
        Assert.Equal(reduced.Step(16), reduced.Step(700));
    }

    [Fact]
    public void PainterScalesAlphaFillsPathsAndStrokesSegments()
    {
        Bitmap b = Paint("1,255,0,0,1,4,5,20,20,10,6,2,0,0,255,1,3,4,7,50,50,8,90,50,9", 0.5f);
        Assert.Equal(255, b.GetPixel(20, 20).R);
        Assert.InRange(b.GetPixel(20, 20).A, 120, 135);
        Assert.Equal(255, b.GetPixel(70, 50).B);
        Assert.InRange(b.GetPixel(70, 50).A, 120, 135);
        Assert.Equal(255, Paint("1,0,255,0,3,4,5,20,20,10,6", 1f).GetPixel(20, 20).A);
        Assert.Equal(0, Painted(Paint("1,255,0,0,1,4,5,20,20,10,6", 0f)));
    }
}
