/*
 * Animates a decorative overlay of drifting dust, rising sparks and large soft blobs, all drawn in
 * a single pass. On Loaded, Build creates frozen shared brushes and pens and fills _particles
 * once, and Active then hooks Tick to the per-frame rendering event. Tick advances positions by
 * elapsed time, replaces expired particles in place and eases the mouse position toward its
 * target, requesting a redraw only every _every frames. OnRender reads the same list and
 * _mouseSmooth to draw each particle with fade, flicker and parallax, and draws nothing until
 * Build has run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DrasaTra
{
    /// <summary>
    /// Camada ambiente de runtime: faíscas, partículas de ouro e bokeh de calor,
    /// com parallax suave seguindo o mouse. Tudo desenhado em OnRender via
    /// DrawEllipse/DrawLine — uma única renderização, sem centenas de elipses
    /// vivas na árvore animando cada uma (o que custa desempenho e memória).
    /// </summary>
    internal sealed class AmbientLayer : FrameworkElement
    {
        private sealed class Particle
        {
            public int Kind;           // 0 poeira, 1 fogo (faísca), 2 bokeh
            public double X, Y, Vy;
            public double Size;
            public double Age, Life;
            public double Seed, Twinkle;
            /// <summary>
            /// Px/Py hold the position one tick back and Px2/Py2 the position two ticks back, so
            /// the spark trail drawn in OnRender spans the last two steps.
            /// </summary>
            public double Px, Py, Px2, Py2; // trecho anterior, p/ rastro
        }

        private readonly List<Particle> _particles = new List<Particle>();
        private readonly Random _rng = new Random();
        /// <summary>
        /// Filled once by Build: 24 spark brushes and matching trail pens indexed by life slot,
        /// plus two dust and two bokeh variants chosen by seed parity.
        /// </summary>
        private Brush[] _emberRamp, _dust, _bokeh;
        private Pen[] _trail;
        private DateTime _last;
        private bool _running;
        /// <summary>
        /// Counts ticks only to decide when to invalidate; with _every at 2, a redraw is requested
        /// on every second tick.
        /// </summary>
        private int _frame;
        private int _every = 2;             // redesenha a cada N quadros
        /// <summary>
        /// Normalized mouse target and its eased copy; (0.5, 0.5) is the centre, where the parallax
        /// offset is zero.
        /// </summary>
        private Point _mouse = new Point(0.5, 0.5);
        private Point _mouseSmooth = new Point(0.5, 0.5);

        /// <summary>Reduz a taxa de redesenho da camada (a cada 6 quadros em vez de 2).</summary>
        public bool Slow { set { _every = value ? 6 : 2; } }

        public AmbientLayer()
        {
            // The layer takes no mouse input, so clicks reach the elements beneath it; the pointer
            // position arrives only through SetMouse.
            IsHitTestVisible = false;
            Loaded += (s, e) => { Build(); Active = true; };
            // Detaching on Unloaded removes the subscription to the static rendering event, which
            // would otherwise keep ticking and keep this element referenced.
            Unloaded += (s, e) => Active = false;
        }

        /// <summary>Liga ou desliga o loop de animação preso ao CompositionTarget.Rendering.</summary>
        public bool Active
        {
            get { return _running; }
            set
            {
                // This guard keeps Tick from being subscribed twice, which would advance the
                // particles twice per frame.
                if (value == _running) return;
                _running = value;
                if (value)
                {
                    // Resetting the clock makes the first dt measure from now rather than from
                    // when the loop stopped.
                    _last = DateTime.UtcNow;
                    CompositionTarget.Rendering += Tick;
                }
                else CompositionTarget.Rendering -= Tick;
            }
        }

        public void SetMouse(Point normalized)
        {
            _mouse = normalized;
        }

        private void Build()
        {
            // Loaded can fire more than once; this guard keeps the brushes from being rebuilt and
            // the particle list from being filled again.
            if (_emberRamp != null) return;
            var stops = new[]
            {
                Color.FromRgb(0xFF, 0xF8, 0xE2),
                Color.FromRgb(0xFF, 0xE2, 0x96),
                Color.FromRgb(0xF7, 0xC4, 0x5C),
                Color.FromRgb(0xEC, 0x9E, 0x3A),
                Color.FromRgb(0xD6, 0x70, 0x28),
                Color.FromRgb(0xAA, 0x42, 0x1C),
            };
            _emberRamp = new Brush[24];
            _trail = new Pen[24];
            for (int i = 0; i < 24; i++)
            {
                // Maps the 24 slots evenly onto the 6 stops and blends the two nearest. For i =
                // 10, t = 10/23*5 ≈ 2.17, so a = 2, b = 3 and f ≈ 0.17. For i = 23, t = 5 and b is
                // clamped to a.
                double t = i / 23.0 * (stops.Length - 1);
                int a = (int)Math.Floor(t), b = Math.Min(stops.Length - 1, a + 1);
                double f = t - a;
                Color c = Color.FromRgb(
                    (byte)(stops[a].R + (stops[b].R - stops[a].R) * f),
                    (byte)(stops[a].G + (stops[b].G - stops[a].G) * f),
                    (byte)(stops[a].B + (stops[b].B - stops[a].B) * f));
                // Each slot gets a glow brush with a fixed bright core and the blended colour at
                // alpha 200, plus a thin, mostly transparent pen of the same colour for the trail;
                // freezing lets them be reused every frame.
                _emberRamp[i] = Glow(Color.FromArgb(255, 255, 252, 240), Color.FromArgb(200, c.R, c.G, c.B), 0.22);
                var trailBrush = new SolidColorBrush(Color.FromArgb(70, c.R, c.G, c.B));
                trailBrush.Freeze();
                _trail[i] = new Pen(trailBrush, 1.1) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                _trail[i].Freeze();
            }

            _dust = new Brush[]
            {
                Glow(Color.FromArgb(220, 255, 236, 190), Color.FromArgb(90, 230, 190, 120), 0.4),
                Glow(Color.FromArgb(200, 240, 220, 200), Color.FromArgb(70, 200, 180, 160), 0.4),
            };
            _bokeh = new Brush[]
            {
                Glow(Color.FromArgb(46, 255, 224, 160), Color.FromArgb(26, 230, 170, 80), 0.55),
                Glow(Color.FromArgb(36, 255, 236, 200), Color.FromArgb(18, 214, 160, 90), 0.6),
            };

            // Starts with 46 dust, 26 sparks and 6 bokeh. These counts stay fixed because Tick
            // replaces particles instead of removing them.
            for (int i = 0; i < 46; i++) _particles.Add(Spawn(0, true));
            for (int i = 0; i < 26; i++) _particles.Add(Spawn(1, true));
            for (int i = 0; i < 6; i++) _particles.Add(Spawn(2, true));
        }

        /// <summary>
        /// The brush runs from core at the centre to mid at midAt, then to the mid colour at zero
        /// alpha at the edge, so every shape fades out softly.
        /// </summary>
        private static Brush Glow(Color core, Color mid, double midAt)
        {
            var b = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(core, 0),
                    new GradientStop(mid, midAt),
                    new GradientStop(Color.FromArgb(0, mid.R, mid.G, mid.B), 1),
                },
            };
            b.Freeze();
            return b;
        }

        /// <summary>
        /// With anywhere set, a particle starts at a random height and a random age, so the first
        /// frame already looks mid-animation; otherwise it starts below the bottom edge at age zero
        /// and rises into view.
        /// </summary>
        private Particle Spawn(int kind, bool anywhere)
        {
            // Size is read at spawn time and clamped to at least 1, so a zero-sized layer still
            // yields finite positions.
            double w = Math.Max(1, ActualWidth), h = Math.Max(1, ActualHeight);
            var p = new Particle { Kind = kind, Seed = _rng.NextDouble() * 1000, Twinkle = _rng.NextDouble() * Math.PI * 2 };
            switch (kind)
            {
                case 0: // poeira dourada: sobe devagar e some
                    // Raising the random value to the power 0.6 biases dust toward the right. For
                    // example, r = 0.25 gives about 0.44 and X ≈ 0.52w, within the range 0.15w to
                    // w.
                    p.X = w * (0.15 + 0.85 * Math.Pow(_rng.NextDouble(), 0.6));
                    p.Y = anywhere ? _rng.NextDouble() * h : h + 10;
                    p.Size = 0.7 + _rng.NextDouble() * 1.1;
                    p.Vy = 4 + _rng.NextDouble() * 7;
                    p.Life = 14 + _rng.NextDouble() * 12;
                    break;
                case 1: // fogo do portal
                    p.X = w * (0.48 + 0.5 * _rng.NextDouble());
                    p.Y = anywhere ? h * (0.3 + 0.7 * _rng.NextDouble()) : h + 6;
                    p.Size = 1.3 + _rng.NextDouble() * 2.1;
                    p.Vy = 22 + _rng.NextDouble() * 38;
                    p.Life = 4.5 + _rng.NextDouble() * 5;
                    break;
                default: // bokeh de profundidade
                    p.X = w * (0.42 + 0.58 * _rng.NextDouble());
                    p.Y = anywhere ? _rng.NextDouble() * h : h + 60;
                    p.Size = 16 + _rng.NextDouble() * 26;
                    p.Vy = 3 + _rng.NextDouble() * 5;
                    p.Life = 16 + _rng.NextDouble() * 10;
                    break;
            }
            p.Age = anywhere ? _rng.NextDouble() * p.Life : 0;
            // The previous positions start at the spawn point, so a new spark draws a zero-length
            // trail.
            p.Px = p.Px2 = p.X;
            p.Py = p.Py2 = p.Y;
            return p;
        }

        private void Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // dt is capped at 50 ms, so a stalled frame moves particles by at most one small step;
            // a zero or negative dt skips the tick.
            double dt = Math.Min(0.05, (now - _last).TotalSeconds);
            _last = now;
            if (dt <= 0) return;

            // Mouse suavizado para o parallax; o deslocamento é aplicado no OnRender.
            _mouseSmooth = new Point(
                _mouseSmooth.X + (_mouse.X - _mouseSmooth.X) * Math.Min(1, dt * 3),
                _mouseSmooth.Y + (_mouse.Y - _mouseSmooth.Y) * Math.Min(1, dt * 3));

            for (int i = 0; i < _particles.Count; i++)
            {
                Particle p = _particles[i];
                p.Age += dt;
                // Expired particles, and those more than 40 px above the top, are replaced in the
                // same slot, which keeps the list size and its mix of kinds unchanged.
                if (p.Age >= p.Life || p.Y < -40)
                {
                    _particles[i] = Spawn(p.Kind, false);
                    continue;
                }
                // Seed offsets the time fed to the sine terms, so particles of the same age still
                // move out of phase.
                double t = p.Age + p.Seed;
                // The position history is shifted before moving; this order is what makes Px2/Py2
                // lag by two steps.
                p.Px2 = p.Px; p.Py2 = p.Py;
                p.Px = p.X; p.Py = p.Y;
                if (p.Kind == 1)
                {
                    double sway = Math.Sin(t * 1.7) * 18 + Math.Sin(t * 3.9 + 1.3) * 7;
                    // Sparks sway with two sine waves around an average leftward drift of 9 px/s,
                    // and their rise speed varies between 0.7 and 1.0 of Vy.
                    p.X += (sway * 0.9 - 9) * dt;
                    p.Y -= p.Vy * dt * (0.85 + 0.15 * Math.Sin(t * 2.3));
                }
                else
                {
                    // Dust and bokeh drift sideways by up to ±6 px/s around a 2.5 px/s leftward
                    // bias, and rise at a constant Vy.
                    p.X += (Math.Sin(t * 0.35) * 6 - 2.5) * dt;
                    p.Y -= p.Vy * dt;
                }
            }
            // Particles move every tick, but a redraw is requested only on every _every-th tick.
            if (++_frame % _every == 0) InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_emberRamp == null) return;
            double mx = _mouseSmooth.X - 0.5, my = _mouseSmooth.Y - 0.5;
            foreach (Particle p in _particles)
            {
                // Parallax shifts each particle opposite to the mouse, more for larger kinds. With
                // the mouse at the right edge (mx = 0.5), bokeh moves 15 px left and dust 3 px;
                // the vertical shift is 60% of the horizontal one.
                double par = p.Kind == 0 ? 6 : p.Kind == 1 ? 14 : 30;
                double sx = -mx * par, sy = -my * par * 0.6;
                double lifeT = p.Age / p.Life;
                // Fade ramps up over the first 12% of life, holds at 1, then falls over the last
                // 30%. For example, lifeT = 0.85 gives 0.15/0.3 = 0.5; at age zero the fade is 0
                // and the particle is skipped.
                double fade = lifeT < 0.12 ? lifeT / 0.12 : lifeT > 0.7 ? (1 - lifeT) / 0.3 : 1;
                if (fade <= 0) continue;
                double x = p.X + sx, y = p.Y + sy;

                if (p.Kind == 0)
                {
                    // Twinkle swings between 0.1 and 1.0, and the final dust opacity is at most
                    // half of that.
                    double twinkle = 0.55 + 0.45 * Math.Sin(p.Age * 1.6 + p.Twinkle);
                    dc.PushOpacity(fade * twinkle * 0.5);
                    double d = p.Size * 2.2;
                    dc.DrawEllipse(_dust[(int)p.Seed & 1], null, new Point(x, y), d, d);
                    // Every PushOpacity here is paired with a Pop; an unmatched push would
                    // multiply into the opacity of every later particle.
                    dc.Pop();
                }
                else if (p.Kind == 1)
                {
                    // The life fraction picks the colour slot, so a spark moves along the ramp as
                    // it ages: lifeT = 0.5 gives slot 12, and the Min keeps the slot at 23 when
                    // lifeT reaches 1.
                    int slot = Math.Min(23, (int)(lifeT * 24));
                    double flare = 0.78 + 0.22 * Math.Sin(p.Age * 11 + p.Twinkle) * Math.Sin(p.Age * 4.3);
                    double sz = p.Size * (1 - 0.45 * lifeT);
                    dc.PushOpacity(fade * flare * 0.95);
                    // The trail runs from the position two ticks back to the current one, with
                    // both ends shifted by the same parallax.
                    dc.DrawLine(_trail[slot], new Point(p.Px2 + sx, p.Py2 + sy), new Point(x, y));
                    double d = sz * 3.2;
                    dc.DrawEllipse(_emberRamp[slot], null, new Point(x, y), d, d);
                    dc.Pop();
                }
                else
                {
                    // Bokeh opacity breathes slowly between 0.4 and 1.0 of its fade.
                    double breathe = 0.7 + 0.3 * Math.Sin(p.Age * 0.5 + p.Twinkle);
                    dc.PushOpacity(fade * breathe);
                    dc.DrawEllipse(_bokeh[(int)p.Seed & 1], null, new Point(x, y), p.Size, p.Size);
                    dc.Pop();
                }
            }
        }
    }
}
