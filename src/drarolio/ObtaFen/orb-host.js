// The host's side of the orb: a 2D context that records what is drawn as OrbPainter's ops,
// the clock that __step advances, and the two entry points OrbEngine calls.
var __ops = [];
var __clock = 0;

function __num(v)
{
    return String(Math.round(v * 100) / 100);
}

// "rgb(r, g, b)" or "rgba(r, g, b, a)" as r,g,b (0-255) and alpha (0-1).
function __colour(css)
{
    var c = String(css).match(/[\d.]+/g) || [];
    var parts = [];
    for (var i = 0; i < 3; i++) parts.push(Math.max(0, Math.min(255, Math.round(+c[i] || 0))));
    parts.push(__num(c.length > 3 ? Math.max(0, Math.min(1, +c[3])) : 1));
    return parts.join(',');
}

var __ctx =
{
    set fillStyle(v) { __ops.push(1, __colour(v)); },
    set strokeStyle(v) { __ops.push(2, __colour(v)); },
    set lineWidth(v) { __ops.push(3, __num(v)); },
    beginPath: function () { __ops.push(4); },
    // Only full circles: OrbPainter has no partial arcs.
    arc: function (x, y, r, from, to)
    {
        if (Math.abs(to - from) >= 2 * Math.PI - 1e-9) __ops.push(5, __num(x), __num(y), __num(r));
    },
    fill: function () { __ops.push(6); },
    moveTo: function (x, y) { __ops.push(7, __num(x), __num(y)); },
    lineTo: function (x, y) { __ops.push(8, __num(x), __num(y)); },
    stroke: function () { __ops.push(9); }
};

// state: where the animation starts, in ms. Returns the state it started from.
function __mount(state, size, dark)
{
    __clock = parseFloat(state);
    if (!isFinite(__clock)) __clock = 0;
    thinkingOrb.mount(__ctx, size, dark);
    return String(__clock);
}

function __step(ms)
{
    __clock += ms;
    __ops = [];
    thinkingOrb.frame(__clock);
    return __ops.join(',');
}
