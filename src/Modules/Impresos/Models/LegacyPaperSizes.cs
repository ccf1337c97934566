/*
 * Maps a numeric paper-size code to a width and height in millimetres as a (WidthMm, HeightMm)
 * pair. Codes missing from the table, such as 24–26 or anything above 41 other than 256, fall back
 * to the same (210, 297) pair that 256 returns.
 */
namespace SolvaDor.Modules.Impresos.Models;

internal static class LegacyPaperSizes
{
    /// <summary>
    /// Several codes share one size, for example 1, 2 and 18 all give (216, 279). Codes 4, 35 and
    /// 39 have a width larger than their height, so the pair's order matters. For example,
    /// Resolve(5) yields (216, 356).
    /// </summary>
    public static (double WidthMm, double HeightMm) Resolve(int code) =>
        code switch
        {
            1 => (216, 279), // carta
            2 => (216, 279),
            3 => (279, 432), // 11x17
            4 => (432, 280), // 17x11
            5 => (216, 356), // oficio
            6 => (140, 216), // media carta
            7 => (190, 254), // 7.5x10
            8 => (297, 420), // A3
            9 => (210, 297), // A4
            10 => (210, 297),
            11 => (148, 210), // A5
            12 => (250, 354),
            13 => (182, 257),
            14 => (216, 330),
            15 => (215, 275),
            16 => (254, 356),
            17 => (279, 431),
            18 => (216, 279),
            19 => (98, 225),
            20 => (105, 241),
            21 => (114, 264),
            22 => (114, 279),
            23 => (127, 292),
            27 => (110, 220),
            28 => (162, 229),
            29 => (324, 458),
            30 => (229, 324),
            31 => (114, 162),
            32 => (114, 229),
            33 => (250, 353),
            34 => (176, 250),
            35 => (176, 125),
            36 => (110, 230),
            37 => (98, 190),
            38 => (92, 165),
            39 => (310, 280),
            40 => (216, 305),
            41 => (216, 330),
            256 => (210, 297), // per defecte A4
            _ => (210, 297)
        };
}
