// The thinking orb: a breathing core in a soft glow, three circling sparks and a spinning arc.
// Colours follow the theme, line widths the display's scale; with reduced motion it stands still.
var thinkingOrb = (function ()
{
    var ctx, size, core, accent;

    function rgba(c, a)
    {
        return 'rgba(' + c.join(',') + ',' + a + ')';
    }

    function circle(x, y, r, colour)
    {
        ctx.fillStyle = colour;
        ctx.beginPath();
        ctx.arc(x, y, r, 0, 2 * Math.PI);
        ctx.fill();
    }

    return {
        mount: function (context, boxSize, dark)
        {
            ctx = context;
            size = boxSize;
            core = dark ? [150, 165, 255] : [72, 92, 224];
            accent = dark ? [215, 222, 255] : [44, 62, 190];
        },

        frame: function (time)
        {
            var t = __reduced ? 0 : time;
            var c = size / 2, r = size * 0.24 * (1 + 0.06 * Math.sin(t / 500));
            var i, a;
            for (i = 3; i >= 1; i--) circle(c, c, r * (1 + 0.2 * i), rgba(core, 0.06 * (4 - i)));
            circle(c, c, r, rgba(core, 0.9));
            circle(c - r * 0.3, c - r * 0.3, r * 0.35, rgba([255, 255, 255], 0.25));
            for (i = 0; i < 3; i++)
            {
                a = t / 700 + i * 2 * Math.PI / 3;
                circle(c + Math.cos(a) * r * 1.55, c + Math.sin(a) * r * 1.55,
                    size * 0.025 * (1.2 + Math.sin(t / 300 + i)), rgba(accent, 0.9));
            }
            var start = t / 350, sweep = Math.PI * (1 + 0.5 * Math.sin(t / 900));
            ctx.strokeStyle = rgba(accent, 0.8);
            ctx.lineWidth = 2 * __dpr;
            ctx.beginPath();
            for (i = 0; i <= 24; i++)
            {
                a = start + sweep * i / 24;
                ctx[i ? 'lineTo' : 'moveTo'](c + Math.cos(a) * r * 1.25, c + Math.sin(a) * r * 1.25);
            }
            ctx.stroke();
        }
    };
})();
