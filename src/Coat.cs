/*
 * Works out a pegasus's coat from its number alone. The constructor draws every trait in a fixed
 * order from the private Roll generator, which is seeded with the number, so the same number
 * always gives the same coat. A separate seed keys every BodyNoise lookup, and each layer XORs
 * that seed with its own constant so the layers' noise differs. Paint walks a CoatMap and asks At
 * for the colour of each pixel that isn't bare. At stacks pigment, base points, dilution, dun
 * stripes, grey dappling, magic palettes, hair locks and then the white from Whiteness. Plain,
 * Wings and Describe read the same rolled fields.
 */
using UnityEngine;

namespace PegasusMod
{
    /// <summary>
    /// A pegasus's coat: base colour, dilution, grey, white markings and patterns, all rolled
    /// deterministically from its number and nothing else, so every player recomputes the same coat.
    /// </summary>
    internal class Coat
    {
        internal readonly int Number;
        internal readonly Base Colour;
        internal readonly Dilution Dilute;
        internal readonly White Pattern;
        internal readonly bool Flaxen, Magic;
        /// <summary>
        /// Each of these lies in [0,1), because Roll.Next does. Grey is 0 or between .2 and 1. Star
        /// is 0 or at least .5, Stripe is 0 or at least .35, and Snip is 0 or at least .5.
        /// </summary>
        internal readonly double Spread, Grey, Star, Stripe, Snip;
        /// <summary>
        /// One entry per leg, indexed by the leg's Region minus SockFL. 0 means no sock; otherwise
        /// it is the leg height, from .12 to .62, below which the leg is white.
        /// </summary>
        internal readonly double[] Sock = new double[4];
        /// <summary>
        /// Ranges from 0 to 5. It picks a row of Palettes and the matching name in Describe.
        /// </summary>
        internal readonly int Palette;

        /// <summary>
        /// Keys the noise only and is never fed to Roll, so noise lookups don't shift the order of
        /// the rolled traits.
        /// </summary>
        private readonly long seed;
        /// <summary>
        /// dappleSize runs from 1.1 to 2.0 and dappleDepth from .55 to 1. patternAmount and shade
        /// each lie in [0,1).
        /// </summary>
        private readonly double dappleSize, dappleDepth, patternAmount, shade;
        /// <summary>
        /// Each value is between .86 and 1.14, and scales how high a bay's black reaches on that
        /// leg.
        /// </summary>
        internal readonly double[] LegJitter = new double[4];

        internal Coat(int number)
        {
            Number = number;
            // Every trait below takes its draws from this generator in sequence. Reordering,
            // adding or removing a draw changes the coat of every existing number.
            Roll roll = new(number);
            seed = number * 25214903917L + 11L;

            // chestnut 34 / bay 40 / black 26
            double c = roll.Next();
            // For example, c = .5 is at least .34 but below .74, so the base is Bay.
            Colour = c < 0.34 ? Base.Chestnut : c < 0.74 ? Base.Bay : Base.Black;
            // 0..1 within the base, lightest to darkest
            Spread = roll.Next();
            // how bright a grey's mane comes out, and how pale the wings are
            shade = roll.Next();

            double d = roll.Next();
            // The cut-offs give None 50%, Cream 16%, DoubleCream 7%, Champagne 7%, Dun 11% and
            // Silver 9%.
            Dilute = d < 0.5 ? Dilution.None : d < 0.66 ? Dilution.Cream : d < 0.73 ? Dilution.DoubleCream
                : d < 0.8 ? Dilution.Champagne : d < 0.91 ? Dilution.Dun : Dilution.Silver;
            Flaxen = roll.Next() < 0.35;

            double g = roll.Next();
            // gr is drawn even for non-greys, so the draw count doesn't depend on g.
            double gr = roll.Next();
            Grey = g < 0.2 ? 0.2 + 0.8 * gr : 0;
            dappleSize = 1.1 + 0.9 * roll.Next();
            dappleDepth = 0.55 + 0.45 * roll.Next();

            double w = roll.Next();
            // The odds come to None 56%, Tobiano 12%, Splash 7%, Sabino 9%, Leopard 8% and Roan
            // 8%.
            Pattern = w < 0.56 ? White.None : w < 0.68 ? White.Tobiano : w < 0.75 ? White.Splash
                : w < 0.84 ? White.Sabino : w < 0.92 ? White.Leopard : White.Roan;
            patternAmount = roll.Next();
            double st = roll.Next();
            // The 0 * roll.Next() branch still uses one draw. That keeps the number of draws the
            // same whether or not the marking appears, so later traits don't depend on this roll.
            // Stripe and Snip do the same.
            Star = st < 0.45 ? 0.5 + 0.5 * roll.Next() : 0 * roll.Next();
            Stripe = roll.Next() < 0.28 ? 0.35 + 0.65 * roll.Next() : 0 * roll.Next();
            Snip = roll.Next() < 0.2 ? 0.5 + 0.5 * roll.Next() : 0 * roll.Next();

            for (int i = 0; i < 4; i++)
            {
                double sockRoll = roll.Next();
                double height = roll.Next();
                // For example, height .5 gives .12 + .5 * .25 = .245.
                Sock[i] = sockRoll < 0.4 ? 0.12 + 0.5 * height * height : 0;  // squared: usually just the coronet
            }
            for (int i = 0; i < 4; i++)
            {
                LegJitter[i] = 0.86 + 0.28 * roll.Next();   // each leg reaches its own height
            }
            // ~1 in 8
            Magic = roll.Next() < 0.12;
            Palette = (int)(roll.Next() * 6) % 6;
        }

        /// <summary>
        /// Step is a smoothstep: 0 at a, 1 at b, and an S-curve in between. Passing a &gt; b
        /// reverses it, as the Tobiano line in Whiteness does. For example, Step(0, 1, .5) gives x
        /// = .5 and .25 * 2 = .5.
        /// </summary>
        private static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
        private static double Step(double a, double b, double v)
        {
            double x = Clamp((v - a) / (b - a));
            return x * x * (3 - 2 * x);
        }
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        // Per palette: body, body highlight, and hair, ears and wings.
        private static readonly double[,,] Palettes = {
            { { .18, .16, .42 }, { .34, .2, .58 }, { .55, .85, .95 } },          // night
            { { .95, .7, .78 }, { .99, .86, .8 }, { .78, .45, .72 } },           // rose
            { { .55, .86, .76 }, { .8, .95, .86 }, { .2, .52, .6 } },            // mint
            { { .98, .8, .46 }, { .99, .62, .42 }, { .93, .36, .42 } },          // sunrise
            { { .62, .76, .97 }, { .84, .84, .99 }, { .98, .94, .8 } },          // sky
            { { .24, .1, .12 }, { .46, .12, .1 }, { .98, .62, .2 } },            // ember
        };

        // Red pigment from pale to chestnut, then darkened by black.
        private static void Pigment(double red, double black, out double r, out double g, out double b)
        {
            double cr = Clamp(red);
            double ar, ag, ab;
            // The first half of red runs from pale cream to a mid orange, and the second half runs
            // on to deep chestnut.
            if (cr < 0.5) { double q = cr * 2; ar = Lerp(.93, .86, q); ag = Lerp(.91, .68, q); ab = Lerp(.87, .42, q); }
            else { double q = cr * 2 - 1; ar = Lerp(.86, .6, q); ag = Lerp(.68, .31, q); ab = Lerp(.42, .15, q); }
            // Black pulls the colour toward a near-black floor of about (.075, .065, .065). For
            // example, black .5 keeps .5^1.35 ≈ .39 of the red colour, and black 1 keeps none.
            double shade = System.Math.Pow(1 - Clamp(black), 1.35);
            r = ar * shade + .075 * (1 - shade);
            g = ag * shade + .065 * (1 - shade);
            b = ab * shade + .065 * (1 - shade);
        }

        // Takes most of the colour out, for greys.
        private static void Cool(ref double r, ref double g, ref double b)
        {
            // Moves 72% of the way toward a luminance grey. The grey is tilted a little blue, with
            // red at .99 and blue at 1.03 of the luminance.
            double lum = .35 * r + .45 * g + .2 * b;
            r = Lerp(r, lum * .99, .72); g = Lerp(g, lum, .72); b = Lerp(b, lum * 1.03, .72);
        }

        private static void Thin(ref double red, ref double black, double keepRed, double keepBlack, double tint)
        {
            // The original black is kept in k so the tint added to red uses black's value from
            // before it was cut. For example, Cream on red 1 and black .4 gives black .368 and red
            // .55 + .4 * .02 = .558.
            double k = black;
            black = Clamp(black * keepBlack);
            red = Clamp(red * keepRed + k * tint);
        }

        // Height 0..1 up a leg.
        private static double LegHeight(Region leg, double y) => Clamp((y + .02) / ((leg <= Region.SockFL + 1 ? .8 : .78)));

        // The coat's plain body colour, with no markings.
        internal void Plain(out double r, out double g, out double b)
        {
            // A magical coat's plain colour is its palette's body highlight, not the first body
            // colour.
            if (Magic) { r = Palettes[Palette, 1, 0]; g = Palettes[Palette, 1, 1]; b = Palettes[Palette, 1, 2]; return; }
            // Follows At's pigment steps for a body pixel with leg 1, but without noise, base
            // points, markings or dappling. Paint uses the result for bare pixels.
            BodyPigment(out double R, out double K);
            Dilutes(Region.Body, 1, ref R, ref K);
            if (Grey > 0)
            {
                // For example, Grey .2 gives kf ≈ .388 and keeps .184 of the red.
                double kf = Lerp(.46, .1, Grey);
                R *= Lerp(.22, .02, Grey);
                K = System.Math.Max(K, .6) * kf;
            }
            Pigment(R, K, out r, out g, out b);
            if (Grey > 0) Cool(ref r, ref g, ref b);
        }

        /// <summary>
        /// Relies on the Region order: every value from SockFL on counts as a leg. Whiteness and
        /// the bay leg code also index four per-leg arrays by part minus SockFL.
        /// </summary>
        private static bool IsLeg(Region p) => p >= Region.SockFL;

        // Along the head, toward the muzzle.
        private static double Along(double y, double z) => Clamp((0.75 * (z - 0.62) + 0.66 * (1.66 - y)) / 0.6);

        // The wings: a lightened palette colour on a magical pegasus, a paler body colour otherwise.
        internal void Wings(out double r, out double g, out double b)
        {
            if (Magic)
            {
                // The hair-and-wing colour, moved a quarter of the way to white.
                r = Lerp(Palettes[Palette, 2, 0], 1, .25);
                g = Lerp(Palettes[Palette, 2, 1], 1, .25);
                b = Lerp(Palettes[Palette, 2, 2], 1, .25);
                return;
            }
            Plain(out r, out g, out b);
            // When shade is below .4 the wings are pure white. Otherwise they lift partway, for
            // example shade .6 gives .45 of the way to white.
            double lift = shade < .4 ? 1.0 : .15 + .5 * shade;
            r = Lerp(r, 1, lift); g = Lerp(g, 1, lift); b = Lerp(b, 1, lift);
        }

        internal byte[] Paint(CoatMap map)
        {
            // Three bytes, R, G and B, per pixel of a Size by Size map. map.Part, X, Y and Z are
            // read in step by index.
            byte[] px = new byte[CoatMap.Size * CoatMap.Size * 3];
            Plain(out double r, out double g, out double b);
            for (int i = 0; i < map.Part.Length; i++)
            {
                double pr = r, pg = g, pb = b;
                if (map.Part[i] != Region.Bare)
                {
                    At(map.Part[i], map.X[i], map.Y[i], map.Z[i], out pr, out pg, out pb);
                }
                // Clamping before scaling keeps the value from 0 to 255, and adding .5 rounds to
                // the nearest byte.
                px[i * 3] = (byte)(Clamp(pr) * 255 + .5);
                px[i * 3 + 1] = (byte)(Clamp(pg) * 255 + .5);
                px[i * 3 + 2] = (byte)(Clamp(pb) * 255 + .5);
            }
            return px;
        }

        private static bool Hair(Region p) => p == Region.Mane || p == Region.Tail;

        private void BodyPigment(out double red, out double black)
        {
            // Red pigment is always full. Only the black amount depends on the base and Spread.
            red = 1;
            if (Colour == Base.Bay)
            {
                // For example, Spread .5 gives .1 + .72 * .5^1.7 ≈ .32.
                black = .1 + .72 * System.Math.Pow(Spread, 1.7);
            }
            else if (Colour == Base.Chestnut)
            {
                black = .02 + .38 * Spread * Spread;
            }
            else
            {
                black = .9 + .1 * Spread;
            }
        }

        private void Dilutes(Region part, double leg, ref double red, ref double black)
        {
            // Dilution.None has no case and leaves both amounts as they are.
            bool hair = Hair(part);
            switch (Dilute)
            {
                case Dilution.Cream:
                    // A chestnut's mane and tail keep only 12% of their red under cream, so they
                    // come out much paler than the body.
                    Thin(ref red, ref black, hair && Colour == Base.Chestnut ? .12 : .55, .92, .02);
                    break;
                case Dilution.DoubleCream:
                    Thin(ref red, ref black, .12, .1, .22);
                    break;
                case Dilution.Champagne:
                    Thin(ref red, ref black, .62, .52, .22);
                    break;
                case Dilution.Dun:
                    {
                        // the body washes out, the points don't
                        double wash = IsLeg(part) ? Step(.45, 1, leg) : hair || part == Region.Ear ? 0 : 1;
                        // For example, a leg at height .725 gets wash .5, keeping 80% of its red
                        // and 81% of its black.
                        Thin(ref red, ref black, Lerp(1, .6, wash), Lerp(1, .62, wash), .06 * wash);
                        break;
                    }
                case Dilution.Silver:
                    // Silver strips most of the pigment from mane and tail. The body loses only a
                    // quarter of its black.
                    if (hair) Thin(ref red, ref black, .15, .16, .1);
                    else Thin(ref red, ref black, 1, .76, .1);
                    break;
            }
        }

        internal void At(Region part, double x, double y, double z, out double r, out double g, out double b)
        {
            // Scales the map position into the units the noise frequencies below are tuned for.
            double ux = x * 16, uy = y * 16, uz = z * 16;
            bool isMane = Hair(part);
            bool isLeg = IsLeg(part);
            // Any part that isn't a leg counts as leg height 1, which is the top of the leg range
            // for Dilutes and the grey code.
            double leg = isLeg ? LegHeight(part, y) : 1;
            // Hoof pixels are recoloured and returned early, after the white is known.
            bool hoof = isLeg && y < .055;

            BodyPigment(out double R, out double K);

            double mottle = BodyNoise.Value(seed ^ 119, ux * .35, uy * .35, uz * .35) - .5;
            // Mane and tail skip the mottle so their colour comes only from the lock shading
            // further down.
            if (!isMane) K = Clamp(K + mottle * .05);

            if (Colour == Base.Bay)
            {
                if (isMane || part == Region.Ear)
                {
                    K = 1;
                }
                else if (isLeg)
                {
                    // bays show black lower legs
                    double j = Clamp((.48 + Spread * .5) * LegJitter[(int)(part - Region.SockFL)]);
                    // For example, Spread .5 and jitter 1 give j = .73. The leg is full black up
                    // to height about .40 and fades to the body colour by .73.
                    K = System.Math.Max(K, 1 - Step(j * .55, j, leg));
                }
                else if (part == Region.Head)
                {
                    double thresh = .04 + Spread * Spread * .62;
                    // 1 - Along is small at the muzzle, so dark Spreads blacken the face back from
                    // the muzzle. thresh ranges from .04 to .66.
                    K = System.Math.Max(K, 1 - Step(thresh * .3, thresh, 1 - Along(y, z)));
                }
                double heavy = Step(.62, .95, Spread);
                if (heavy > 0)
                {
                    // The lighter areas are the muzzle end of the head and a round patch on the
                    // body about (y .8, z -.3), fading between radius .10 and .28. Both pull black
                    // toward .28.
                    double placed = part == Region.Head ? Step(.72, .95, Along(y, z))
                        : part == Region.Body ? (1 - Step(.10, .28, System.Math.Sqrt((y - .8) * (y - .8) + (z + .3) * (z + .3)))) * .8 : 0;
                    K = Lerp(K, .28, heavy * placed);
                }
            }
            else if (Colour == Base.Chestnut && isMane)
            {
                // A flaxen chestnut's mane keeps 30% of its red and black, so it comes out light.
                // A non-flaxen mane gets slightly darker.
                if (Flaxen) { R *= .3; K *= .3; }
                else K = Clamp(K + .08);
            }

            // Dilution comes after the bay points, so the black legs and mane are thinned too.
            Dilutes(part, leg, ref R, ref K);

            if (Dilute == Dilution.Dun)
            {
                // the eel stripe down a dun's back
                double stripe = part == Region.Body && y > 1.1 && z < .15
                    ? 1 - Step(.012, .03, System.Math.Abs(x)) : 0;
                if (isLeg && leg > .35 && leg < .8)
                {
                    // leg barring
                    stripe = Step(.55, .85, System.Math.Sin(uy * 3.1 + (BodyNoise.Value(seed ^ 153, ux * .6, uy * .6, uz * .6) - .5) * 3)) * .7;
                }
                // Each stripe darkens toward a fixed black: .45 on chestnuts and .85 on the other
                // bases.
                K = Lerp(K, Colour == Base.Chestnut ? .45 : .85, stripe);
            }

            if (Grey > 0)
            {
                double dapple = Grey;
                // Heads grey out further than the body. The mane follows shade, and legs stay
                // darker toward the hoof.
                if (part == Region.Head) dapple = Clamp(dapple + .34);
                else if (isMane) dapple = Clamp(dapple + (shade - .5) * .52);
                else if (isLeg) dapple = Clamp(dapple - .45 * (1 - leg));
                // whiten multiplies black, so higher dapple means a whiter coat. It runs from .62
                // at dapple 0 to .06 at dapple 1.
                double whiten = Lerp(.62, .06, dapple);
                // Ripple peaks in the middle of greying. For example, dapple .47 gives sin(π *
                // .4995) ≈ 1, so the full dappleDepth applies.
                double ripple = System.Math.Sin(System.Math.PI * Clamp(.1 + .85 * dapple)) * dappleDepth;
                if (part == Region.Body || (isLeg && leg > .5))
                {
                    double sc = 1 / dappleSize;
                    double ux2 = BodyNoise.Value(seed ^ 81, ux * .22, uy * .22, uz * .22);
                    double uz2 = BodyNoise.Value(seed ^ 82, uz * .22, ux * .22, uy * .22);
                    double d = BodyNoise.Cell(seed, (ux + (ux2 - .5) * 1.6) * sc, (uy + (uz2 - .5) * 1.6) * sc,
                        (uz + (ux2 - uz2) * 1.6) * sc, out _);
                    // Where d is below .35, whiten drops by up to 60%, which gives a pale spot. By
                    // d .78 it is back to whiten, the darker rings.
                    whiten = Lerp(whiten * (1 - .6 * ripple), whiten, Step(.35, .78, d));
                }
                // The black floor makes a grey of a light base still show dark dapples before
                // whitening.
                K = System.Math.Max(K, Colour == Base.Chestnut ? .55 : .75) * whiten;
                R *= Lerp(.3, .02, dapple);
            }

            Pigment(R, K, out r, out g, out b);
            // Greys are desaturated after the RGB conversion, so the Cool shift works on the final
            // colour.
            if (Grey > 0) Cool(ref r, ref g, ref b);

            // Replaces the pigment colour. Hair locks and white markings are still laid over the
            // palette colours.
            if (Magic) Magical(part, isMane, ux, uy, uz, leg, mottle, ref r, ref g, ref b);

            if (isMane)
            {
                // locks of hair: the tail's run along its length
                double strand = part == Region.Tail
                    ? BodyNoise.Value(seed ^ 51, ux * 5, uy * .35, uz * 5)
                    : BodyNoise.Value(seed ^ 51, ux * 5, (uy - uz) * .5, (uy + uz) * 4);
                // Brightness varies from 86% to 112%, depending on the strand noise.
                double amt = .86 + .26 * strand;
                r *= amt; g *= amt; b *= amt;
            }

            double white = Whiteness(part, isMane, x, y, z, ux, uy, uz, leg);
            if (hoof)
            {
                // dark hoof, or pale under a white leg
                double pale = white > .5 ? 1 : 0;
                r = Lerp(.17, .72, pale); g = Lerp(.15, .63, pale); b = Lerp(.14, .52, pale);
                return;
            }
            // 0 except at the end of the head, where Along is past .9.
            double muzzle = part == Region.Head ? Step(.9, .99, Along(y, z)) : 0;   // pale pink nose
            // White blends to an off-white that turns pink toward the muzzle.
            r = Lerp(r, Lerp(.96, .86, muzzle), white);
            g = Lerp(g, Lerp(.95, .68, muzzle), white);
            b = Lerp(b, Lerp(.92, .66, muzzle), white);
            if (muzzle > 0 && white < .5)
            {
                // the skin round the mouth darkens, slightly, whatever the coat is
                double shade = 1 - .35 * muzzle;
                // For example, a full muzzle that isn't white keeps 65% of its brightness.
                r *= shade; g *= shade; b *= shade;
            }
        }

        // The palette colours of a magical pegasus: hair and ears in one colour, the body blending
        // between two, and the legs blending into the hair colour toward the hoof.
        private void Magical(Region part, bool hair, double ux, double uy, double uz, double leg, double mottle,
            ref double r, ref double g, ref double b)
        {
            // Band 2 is the hair colour, used by mane, tail and ears. Band 0 blends the two body
            // colours.
            int band = hair || part == Region.Ear ? 2 : 0;
            double blend = Clamp(BodyNoise.Value(seed ^ 77, ux * .13, uy * .13, uz * .13) * 1.5 - .25 + mottle * .2);
            for (int c = 0; c < 3; c++)
            {
                double col = band == 2 ? Palettes[Palette, 2, c] : Lerp(Palettes[Palette, 0, c], Palettes[Palette, 1, c], blend);
                if (IsLeg(part))
                {
                    // A leg is the hair colour at the hoof and the body blend from height .6 up.
                    col = Lerp(Palettes[Palette, 2, c], col, Step(.15, .6, leg));
                }
                if (c == 0) r = col; else if (c == 1) g = col; else b = col;
            }
            // the night palette gets small stars, one per lit cell
            if (Palette == 0 && !hair)
            {
                double d = BodyNoise.Cell(seed ^ 87, ux * .75, uy * .75, uz * .75, out double rnd);
                // About 45% of cells get a star, drawn where d is within .08 and faded out by .17.
                double star = rnd < .45 ? 1 - Step(.08, .17, d) : 0;
                r = Lerp(r, .95, star); g = Lerp(g, .97, star); b = Lerp(b, 1, star);
            }
        }

        private double Whiteness(Region part, bool hair, double x, double y, double z, double ux, double uy, double uz, double leg)
        {
            // edge is fine noise that roughens marking borders. noise is a coarse field that
            // shapes the large patterns.
            double edge = BodyNoise.Value(seed ^ 17, ux * 1.6, uy * 1.6, uz * 1.6) - .5;
            double noise = BodyNoise.Value(seed ^ 33, ux * .17, uy * .17, uz * .17);
            double white = 0;

            if (IsLeg(part))
            {
                double sock = Sock[part - Region.SockFL];
                if (Pattern == White.Tobiano || Pattern == White.Splash)
                    sock = System.Math.Max(sock, .55 + .45 * patternAmount);
                else if (Pattern == White.Sabino)
                    sock = System.Math.Max(sock, .35 + .4 * patternAmount + edge * .35);
                if (sock > 0)
                {
                    // For example, sock .245 whitens the leg below height .22 and fades out by
                    // .27, before the edge jitter.
                    white = 1 - Step(sock - .025, sock + .025, leg + edge * .14);
                }
            }
            else if (part == Region.Head)
            {
                double a = Along(y, z);
                double side = System.Math.Abs(x) + edge * .012;
                // The front of the face, above a line that rises as z falls. Star and stripe are
                // drawn only here.
                bool top = y > 1.36 + (.98 - z) * .62 - .02;
                if (top)
                {
                    if (Star > 0)
                    {
                        double d = side / (.03 * Star);
                        double e = (a - .3) / (.1 * Star);
                        // An ellipse centred at Along .3, .03 * Star wide across the face and .1 *
                        // Star along it, fading between radius .8 and 1.15.
                        white = System.Math.Max(white, 1 - Step(.8, 1.15, System.Math.Sqrt(d * d + e * e)));
                    }
                    // The stripe runs from Along .26 to .85, with half-width .02 * Stripe.
                    if (Stripe > 0 && a > .26 && a < .85)
                        white = System.Math.Max(white, 1 - Step(.02 * Stripe, .02 * Stripe + .01, side));
                }
                if (Snip > 0 && a > .86)
                    white = System.Math.Max(white, 1 - Step(.024 * Snip, .024 * Snip + .01, side));
                if (Pattern == White.Splash)
                    white = System.Math.Max(white, Step(.42, .5, a + edge * .1 - (top ? 0 : .12)));
                if (Pattern == White.Sabino && top)
                    white = System.Math.Max(white, 1 - Step(.035, .055, side + edge * .03));
            }

            // 1 at y .61 and below, falling to 0 at y 1.16, so white can rise from the lower body.
            double fy = Clamp((1.16 - y) / .55);
            switch (Pattern)
            {
                case White.Tobiano:
                    if (part == Region.Body || hair || IsLeg(part))
                    {
                        // White where noise passes about .5. The threshold falls as patternAmount
                        // rises, for example to .44 at patternAmount 1, which gives more white.
                        white = System.Math.Max(white, Step(.012, -.012, .5 + .12 * (.5 - patternAmount) - noise - edge * .03));
                    }
                    break;
                case White.Splash:
                    if (part == Region.Body || IsLeg(part))
                    {
                        // White below a height from .66 to .92 set by patternAmount, so splash
                        // fills upward from the belly and legs.
                        white = System.Math.Max(white, Step(0, .03, .66 + .26 * patternAmount + (noise - .5) * .16 - y));
                    }
                    if (part == Region.Tail) white = System.Math.Max(white, 1 - Step(.6, .8, y));
                    break;
                case White.Sabino:
                    if (part == Region.Body || IsLeg(part))
                    {
                        // white starting low and washing up
                        double g = .75 * fy + (noise - .5) * .7 + edge * .3 - (.62 - .25 * patternAmount);
                        double reach = BodyNoise.Value(seed ^ 49, ux * 3.3, uy * 3.3, uz * 3.3);
                        // Solid white where g is above 0. Below that, down to -.22, only the
                        // speckles where reach is high stay white.
                        white = System.Math.Max(white, System.Math.Max(Step(0, .04, g), Step(.7, .76, reach) * Step(-.22, 0, g)));
                    }
                    break;
                case White.Leopard:
                    if (part == Region.Body || (IsLeg(part) && y > .3))
                    {
                        double cut = Lerp(-.25, .75, patternAmount);
                        // The white belt covers z below cut, which runs from -.25 to .75 with
                        // patternAmount.
                        double belt = 1 - Step(cut - .06, cut + .06, z + (noise - .5) * .35 + edge * .08);
                        double hole = BodyNoise.Cell(seed ^ 65, ux * .42, uy * .42, uz * .42, out double rnd);
                        // About 70% of cells punch a coloured spot out of the belt, with a radius
                        // from .24 to .43.
                        double sp = rnd < .7 ? 1 - Step(.24 + .12 * rnd, .31 + .12 * rnd, hole) : 0;
                        white = System.Math.Max(white, belt * (1 - sp));
                    }
                    break;
                case White.Roan:
                    if (part == Region.Body || IsLeg(part))
                    {
                        // fine mottling
                        double chop = BodyNoise.Value(seed ^ 97, ux * 6, uy * 6, uz * 6);
                        // Partial white between .22 and .60, scaled by fine noise. On legs it
                        // appears only from height .5 up.
                        white = System.Math.Max(white, (IsLeg(part) ? Step(.5, .95, leg) : 1) * (.22 + .38 * patternAmount)
                            * (.55 + .9 * chop) * System.Math.Min(1, .6 + noise));
                    }
                    break;
            }
            // Roan's product can go above 1, so the total is clamped.
            return Clamp(white);
        }

        internal string Describe()
        {
            // The names are in the same order as the rows of Palettes.
            if (Magic) return "magical: " + new[] { "night", "rose", "mint", "sunrise", "sky", "ember" }[Palette];
            string prefix = Grey > 0 ? "grey " : "";
            string colour = Dilute == Dilution.None ? Colour.ToString().ToLowerInvariant()
                : Colour.ToString().ToLowerInvariant() + " " + Dilute.ToString().ToLowerInvariant();
            // For example, a grey bay dun tobiano is described as "grey bay dun tobiano".
            return Pattern == White.None ? prefix + colour : prefix + colour + " " + Pattern.ToString().ToLowerInvariant();
        }

        private class Roll
        {
            private ulong s;
            /// <summary>
            /// Casting to uint gives each int, negatives included, its own starting state.
            /// </summary>
            internal Roll(int n) => s = (uint)n * 0x9E3779B97F4A7C15ul + 0x1234567ul;
            internal double Next()
            {
                // Each call steps the state by a fixed odd constant, then scrambles a copy with
                // xor-shifts and multiplies.
                ulong z = s += 0x9E3779B97F4A7C15ul;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
                // The top 53 bits over 2^53 give a double in [0,1), never 1.
                return ((z ^ (z >> 31)) >> 11) / (double)(1UL << 53);
            }
        }

        /// <summary>
        /// Describe prints these member names in lower case, so renaming one changes the
        /// description.
        /// </summary>
        internal enum Base
        {
            Chestnut,
            Bay,
            Black,
        }

        internal enum Dilution
        {
            None,
            Cream,
            DoubleCream,
            Champagne,
            Dun,
            Silver,
        }

        internal enum White
        {
            None,
            Tobiano,
            Splash,
            Sabino,
            Leopard,
            Roan,
        }
    }
}
