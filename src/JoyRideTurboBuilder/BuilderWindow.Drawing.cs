/*
 * Builds the window's visuals in code: a vector desert scene from small drawing helpers, the
 * tilted paper menu with its stamped header and ribbon rows, parchment cards, controller button
 * badges and the footer prompt bar. The menu builder adds one MenuItemEntry per row to _menuItems
 * in row order, so the index its mouse handlers pass to ActivateMenu and compare with
 * _selectedIndex is also the list index. The bitmap fields (_imgBackdrop, _imgRibbon, _imgBtnA,
 * _imgBtnB, _imgSonaBadge) decide between image art and drawn fallbacks, so they must be loaded
 * before these builders run. A seeded hash and value noise produce the worn-stamp alpha mask.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Shapes;

namespace JoyRideTurboBuilder
{
    public partial class BuilderWindow : Window
    {
        /// <summary>
        /// Draws a soft halo as an ellipse of diameter 2r centred on (cx, cy). The radial gradient
        /// is clear out to 55% of the radius, peaks at 88% with alpha opacity × 255 in a
        /// near-white, and fades back to clear at the rim. opacity is expected in 0–1 because it
        /// becomes a byte alpha. For example, r = 150 at (920, 140) puts the 300-unit box's
        /// top-left at (770, -10), and an opacity of 0.14 gives alpha 35.
        /// </summary>
        private void AddFlareRing(Canvas c, double cx, double cy, double r, double opacity)
        {
            var rg = new RadialGradientBrush
            {
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.55),
                    new GradientStop(Color.FromArgb((byte)(opacity * 255), 255, 255, 230), 0.88),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                }
            };
            var ring = new Ellipse { Width = r * 2, Height = r * 2, Fill = rg };
            Canvas.SetLeft(ring, cx - r);
            Canvas.SetTop(ring, cy - r);
            c.Children.Add(ring);
        }

        /// <summary>
        /// Parses pts as space-separated "x,y" pairs in the target canvas's coordinates and fills
        /// the shape with the hex colour. Children draw in insertion order, so each call paints
        /// over earlier ones; this is how the layered car and cliff shapes are built. A malformed
        /// point or colour string throws.
        /// </summary>
        private void AddPoly(Canvas c, string pts, string hex, double opacity = 1.0)
        {
            var pl = new Polygon
            {
                Points = PointCollection.Parse(pts),
                Fill = B(hex),
                Opacity = opacity
            };
            c.Children.Add(pl);
        }

        /// <summary>
        /// Draws a cactus as its own child canvas placed at (x, y) and scaled by s about that
        /// top-left corner. The shapes below are authored once at unit scale (about 55 × 105), and
        /// every copy shrinks or grows as one piece. The trunk, highlight stripe, arm joints, arm
        /// uprights and flower are added in that order, so later pieces overlap earlier ones.
        /// </summary>
        private void AddSaguaro(Canvas c, double x, double y, double s)
        {
            var grp = new Canvas
            {
                RenderTransform = new ScaleTransform(s, s)
            };
            Canvas.SetLeft(grp, x);
            Canvas.SetTop(grp, y);

            // Main trunk
            var p1 = new Rectangle { Width = 18, Height = 105, RadiusX = 9, RadiusY = 9, Fill = B("#58BD1E") };
            Canvas.SetLeft(p1, 20);
            Canvas.SetTop(p1, 0);
            grp.Children.Add(p1);

            // A narrow, lighter stripe inset 3 units from the trunk's left and 4 from its top
            // reads as a highlight along the trunk.
            var p11 = new Rectangle { Width = 6, Height = 96, RadiusX = 3, RadiusY = 3, Fill = B("#78DC2E") };
            Canvas.SetLeft(p11, 23);
            Canvas.SetTop(p11, 4);
            grp.Children.Add(p11);

            // Left arm
            var p2 = new Rectangle { Width = 24, Height = 13, RadiusX = 6, RadiusY = 6, Fill = B("#4BA916") };
            // Each arm is a short horizontal joint plus a vertical upright. The upright is added
            // after its joint so it covers the joint's outer end.
            Canvas.SetLeft(p2, 0);
            Canvas.SetTop(p2, 56);
            grp.Children.Add(p2);

            var p3 = new Rectangle { Width = 14, Height = 48, RadiusX = 7, RadiusY = 7, Fill = B("#58BD1E") };
            Canvas.SetLeft(p3, 0);
            Canvas.SetTop(p3, 20);
            grp.Children.Add(p3);

            // Right arm
            var p4 = new Rectangle { Width = 22, Height = 13, RadiusX = 6, RadiusY = 6, Fill = B("#4BA916") };
            Canvas.SetLeft(p4, 32);
            Canvas.SetTop(p4, 66);
            grp.Children.Add(p4);

            var p5 = new Rectangle { Width = 14, Height = 40, RadiusX = 7, RadiusY = 7, Fill = B("#58BD1E") };
            Canvas.SetLeft(p5, 41);
            Canvas.SetTop(p5, 38);
            grp.Children.Add(p5);

            // Cactus flower
            var flower = new Ellipse { Width = 10, Height = 8, Fill = B("#EE4E8A") };
            Canvas.SetLeft(flower, 24);
            Canvas.SetTop(flower, -3);
            grp.Children.Add(flower);

            c.Children.Add(grp);
        }

        /// <summary>
        /// Draws one sagging wire as a single quadratic Bézier from (x1, y1) to (x2, y2). The
        /// control point (cx, cy) pulls the curve toward it, but the curve does not pass through
        /// it. The path has only a stroke, so the geometry is never filled.
        /// </summary>
        private void AddPowerLine(Canvas c, double x1, double y1, double cx, double cy, double x2, double y2)
        {
            var fig = new PathFigure { StartPoint = new Point(x1, y1) };
            fig.Segments.Add(new QuadraticBezierSegment(new Point(cx, cy), new Point(x2, y2), true));

            var geom = new PathGeometry();
            geom.Figures.Add(fig);

            var pth = new Path
            {
                Data = geom,
                Stroke = B("#161616"),
                StrokeThickness = 2.2,
                Opacity = 0.85
            };
            c.Children.Add(pth);
        }

        /// <summary>
        /// Places nine posts (i = 0 through 8 with postCount = 8) by linear interpolation between
        /// the end points, then lays two lines over them. For (430, 386) to (860, 392) the step is
        /// 53.75 in x and 0.75 in y, so post 4 has its left edge at x = 645, y = 389, with its top
        /// at 393. Each post's left edge sits on its point, so the last one reaches 5 units past
        /// x2.
        /// </summary>
        private void AddGuardrail(Canvas c, double x1, double y1, double x2, double y2)
        {
            int postCount = 8;
            for (int i = 0; i <= postCount; i++)
            {
                double ratio = (double)i / postCount;
                double px = x1 + (x2 - x1) * ratio;
                double py = y1 + (y2 - y1) * ratio;

                var post = new Rectangle { Width = 5, Height = 20, Fill = B("#6B645A") };
                Canvas.SetLeft(post, px);
                Canvas.SetTop(post, py + 4);
                c.Children.Add(post);
            }

            // Rail top
            var rail1 = new Line
            {
                X1 = x1,
                Y1 = y1 + 8,
                X2 = x2,
                Y2 = y2 + 8,
                Stroke = B("#D5D2CA"),
                StrokeThickness = 8
            };
            // The rail is added after the posts. The 8-wide stroke is centred 8 below the line,
            // spanning 4 to 12 below it, so it covers the posts' tops, which start 4 below.
            c.Children.Add(rail1);

            // Rail bottom shadow
            var rail1Shade = new Line
            {
                X1 = x1,
                Y1 = y1 + 11,
                X2 = x2,
                Y2 = y2 + 11,
                Stroke = B("#8D8A82"),
                StrokeThickness = 2
            };
            // The 2-wide darker line at +11 runs along the rail's lower edge and is added last so
            // it draws over the rail.
            c.Children.Add(rail1Shade);
        }

        /// <summary>
        /// Composes the car in its own canvas placed at (x, y), so every coordinate below is local
        /// to the car. Draw order is the layering: blurred shadow first, then body panels from the
        /// dark silhouette up to highlights, glass, trim and lights. Wheels come last so the tires
        /// cover the body's lower edge.
        /// </summary>
        private void AddStylizedGarageCar(Canvas c, double x, double y)
        {
            var carCanvas = new Canvas();
            Canvas.SetLeft(carCanvas, x);
            Canvas.SetTop(carCanvas, y);

            // The shadow spans 440 × 85 and starts 12 units left of the car origin. The 14-radius
            // blur softens its edge.
            var shadow = new Ellipse
            {
                Width = 440,
                Height = 85,
                Fill = Brushes.Black,
                Opacity = 0.45,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 14 }
            };
            Canvas.SetLeft(shadow, -12);
            Canvas.SetTop(shadow, 108);
            carCanvas.Children.Add(shadow);

            // Car body
            AddPoly(carCanvas, "12,68 48,46 156,36 270,40 385,54 410,66 392,102 342,118 195,146 38,118 6,96", "#0D242C", 1.0);
            AddPoly(carCanvas, "18,68 156,38 258,48 168,78 44,82", "#1B4E5C", 1.0);
            AddPoly(carCanvas, "65,58 148,44 198,52 135,66", "#2A7285", 0.85);
            AddPoly(carCanvas, "172,78 378,60 392,92 195,126", "#11323D", 1.0);
            AddPoly(carCanvas, "210,82 365,68 372,76 218,92", "#2D6B7A", 0.7);

            AddPoly(carCanvas, "148,46 178,18 278,24 256,52", "#9CD4E6", 0.82);
            AddPoly(carCanvas, "154,44 180,22 214,24 192,46", "#D9F3FA", 0.55);

            AddPoly(carCanvas, "230,44 335,44 345,58 238,58", "#22201E", 1.0);

            AddPoly(carCanvas, "4,84 180,116 178,132 8,98", "#D7DFE2", 1.0);
            AddPoly(carCanvas, "4,84 180,116 178,122 6,90", "#FFFFFF", 0.9);
            AddPoly(carCanvas, "16,74 44,78 42,88 14,83", "#1A1A1A", 1.0);
            AddPoly(carCanvas, "104,88 152,96 150,108 102,100", "#1A1A1A", 1.0);

            // Two small light ellipses, 18 apart in x and 3 in y, sit over the dark patch drawn
            // just before them.
            var hl1 = new Ellipse { Width = 12, Height = 9, Fill = B("#E8F6FF") };
            Canvas.SetLeft(hl1, 112);
            Canvas.SetTop(hl1, 92);
            carCanvas.Children.Add(hl1);

            var hl2 = new Ellipse { Width = 12, Height = 9, Fill = B("#E8F6FF") };
            Canvas.SetLeft(hl2, 130);
            Canvas.SetTop(hl2, 95);
            carCanvas.Children.Add(hl2);

            AddPoly(carCanvas, "258,108 320,90 324,99 262,117", "#E6ECEE", 1.0);
            AddPoly(carCanvas, "256,120 318,101 322,110 260,129", "#C4CFD4", 1.0);

            // Wheel boxes are given by their top-left corner and size. The second wheel is smaller
            // (44 × 58 against 54 × 72).
            AddWheel(carCanvas, 198, 92, 54, 72);
            AddWheel(carCanvas, 354, 68, 44, 58);

            c.Children.Add(carCanvas);
        }

        /// <summary>
        /// Draws tire, rim and hub as three ellipses whose sizes and offsets are fractions of the
        /// tire box w × h, so one call works at any size. For the wheel at (198, 92) sized 54 × 72,
        /// the rim is 30.24 × 40.32 at (210.96, 107.84) and the hub is 11.88 × 15.84 at (220.68,
        /// 120.08). Later children draw on top, so the hub shows over the rim.
        /// </summary>
        private void AddWheel(Canvas g, double x, double y, double w, double h)
        {
            var tire = new Ellipse { Width = w, Height = h, Fill = B("#2C2B2A"), Stroke = B("#161514"), StrokeThickness = 3 };
            Canvas.SetLeft(tire, x);
            Canvas.SetTop(tire, y);
            g.Children.Add(tire);

            var rim = new Ellipse { Width = w * 0.56, Height = h * 0.56, Fill = B("#385A70"), Stroke = B("#8A6E52"), StrokeThickness = 3 };
            Canvas.SetLeft(rim, x + w * 0.24);
            Canvas.SetTop(rim, y + h * 0.22);
            g.Children.Add(rim);

            var hub = new Ellipse { Width = w * 0.22, Height = h * 0.22, Fill = B("#A8B4BA") };
            Canvas.SetLeft(hub, x + w * 0.42);
            Canvas.SetTop(hub, y + h * 0.39);
            g.Children.Add(hub);
        }

        /// <summary>
        /// Returns the menu column: an optional paper sheet plus a tilted stack holding the stamped
        /// "Main Menu" header, an optional underline and nine ribbon rows. Each row also appends a
        /// MenuItemEntry to _menuItems, which this method never clears, so it is meant to run once
        /// per layout. The root leaves clipping off so rotated or negatively-margined children can
        /// spill past its bounds.
        /// </summary>
        private UIElement CreateLeftPaperMenuPanel()
        {
            var root = new Grid { ClipToBounds = false };

            // Background paper panel (embossed parchment)
            if (_imgBackdrop == null)
            {
                // Negative margins extend the sheet 34 units past the left edge and 24 above and
                // below its cell, and the -1.35° rotation about the centre tilts it. Both effects
                // rely on the root not clipping.
                var paper = new Border
                {
                    // Main background extender
                    Margin = new Thickness(-34, -24, 18, -24),
                    Background = CreatePaperBrush(),
                    // Slight tilt of the paper
                    RenderTransform = new RotateTransform(-1.35),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    // Subtly highlight rim edge on the right side
                    BorderBrush = B("#EAE2C8"),
                    BorderThickness = new Thickness(0, 0, 3, 0),

                    // Soft deep shadow under the panel margins
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 24,
                        ShadowDepth = 8,
                        Direction = 340,
                        Opacity = 0.55
                    }
                };
                root.Children.Add(paper);
            }

            // Composite WordArt header and ribbon items
            var stackContainer = new StackPanel
            {
                Margin = new Thickness(0, 96, 0, 12),
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = new RotateTransform(-2.01),
                RenderTransformOrigin = new Point(0.5, 0.5),
                ClipToBounds = false
            };

            // Main Menu gothic stamped header (shifted away from the left edge)
            var headerGrid = new Grid
            {
                Margin = new Thickness(66, 0, 24, 68),
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = new TransformGroup { Children = { new ScaleTransform(0.94, 1.08) } },
                RenderTransformOrigin = new Point(0.5, 0.5),
                ClipToBounds = false
            };
            // Turning the header text into geometry lets the same outline be drawn three times
            // (light emboss, dark shadow, gradient face) and be masked as one shape. The black
            // brush only affects measuring.
            var fmtHeader = new FormattedText(
                "Main Menu",
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontHeader, FontStyles.Italic, FontWeights.Bold, FontStretches.Normal),
                47,
                Brushes.Black
            );
            var geomHeader = fmtHeader.BuildGeometry(new Point(0, 0));
            // Sizes the header to the text's advance width plus 12 and its height plus 6, rounded
            // up. This leaves room for the 2.5-wide strokes and the offset emboss and shadow
            // layers.
            headerGrid.Width = Math.Ceiling(fmtHeader.WidthIncludingTrailingWhitespace + 12);
            headerGrid.Height = Math.Ceiling(fmtHeader.Height + 6);

            // The fixed seed 1337 with light wear gives the same stamp pattern on every run. The
            // brush stretches the 420 × 110 mask to whatever size the header grid has.
            var headerStamp = CreateDistressedStampBrush(420, 110, 1337, false);
            // The mask sits on the grid that holds all three layers, so the worn spots remove
            // emboss, shadow and face at the same pixels.
            var headerStampGrid = new Grid
            {
                Width = headerGrid.Width,
                Height = headerGrid.Height,
                ClipToBounds = false,
                OpacityMask = headerStamp
            };

            var headerEmbossPath = new Path
            {
                Data = geomHeader,
                Fill = B("#F2E9C7"),
                Stroke = B("#F2E9C7"),
                StrokeThickness = 2.5,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(1.5, 2.2, 0, 0),
                Opacity = 0.78,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 0.8 }
            };
            var headerShadowPath = new Path
            {
                Data = geomHeader,
                Fill = B("#2A0403"),
                Stroke = B("#2A0403"),
                StrokeThickness = 2.5,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(0.8, 1.3, 0, 0),
                Opacity = 0.34,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 1.9 }
            };

            var headerGradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(C("#951110"), 0.00),
                    new GradientStop(C("#800B0A"), 0.45),
                    new GradientStop(C("#640505"), 0.85),
                    new GradientStop(C("#520404"), 1.00)
                }
            };
            var headerMainPath = new Path
            {
                Data = geomHeader,
                Fill = headerGradient,
                Stroke = new LinearGradientBrush(C("#860E0D"), C("#5B0505"), 90),
                StrokeThickness = 2.4,
                StrokeLineJoin = PenLineJoin.Round
            };
            // Insertion order sets the stacking: emboss at the bottom, shadow above it, and the
            // gradient face on top. The two offset layers show only where they peek out from under
            // the face.
            headerStampGrid.Children.Add(headerEmbossPath);
            headerStampGrid.Children.Add(headerShadowPath);
            headerStampGrid.Children.Add(headerMainPath);
            headerGrid.Children.Add(headerStampGrid);
            stackContainer.Children.Add(headerGrid);

            // Paper underline only when no backdrop image is loaded
            if (_imgBackdrop == null)
            {
                // The eight-digit colour includes an alpha byte, so this line is drawn partly
                // transparent.
                var underline = new Rectangle
                {
                    Height = 1.6,
                    Fill = B("#A8C46B5C"),
                    Margin = new Thickness(0, 0, 22, 24)
                };
                stackContainer.Children.Add(underline);
            }

            // Ribbon menu rows
            var menus = new[]
            {
                new[] { "Build PC Port", "build" },
                new[] { "Select Game Dump", "browse" },
                new[] { "Graphics & FPS", "options" },
                new[] { "Avatar (360sona)", "avatar" },
                new[] { "Controls", "controls" },
                new[] { "Installed Requirements", "toolchain" },
                new[] { "Launch Game", "launch" },
                new[] { "Legal & Info", "legal" },
                new[] { "Exit Builder", "exit" }
            };

            // Each menu pair is a title and a page key, and the order here becomes the row index.
            // Of these keys, "browse" and "exit" have no page created in BuildLayout's _pages.
            foreach (var m in menus)
            {
                // Each inner array is a separate object, so Array.IndexOf below finds this row's
                // position (0 to 8) by reference. rowIdx is declared inside the loop, so each
                // row's handlers capture their own value, and that value matches the entry's index
                // in _menuItems.
                string mTitle = m[0];
                string mKey = m[1];

                // The button row holds the inner Xbox badge and active highlights
                var row = new Grid
                {
                    Height = 39,
                    Margin = new Thickness(0, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    ClipToBounds = false
                };

                // Subtle alternating shading for distinct options
                int rowIdx = Array.IndexOf(menus, m);
                // Even rows get a faint translucent strip and odd rows none. MouseLeave applies
                // the same parity rule to restore it, so the two expressions must stay in step.
                var subtleBg = new Border
                {
                    Margin = new Thickness(-14, 2, 64, 2), // keep away from the right edge
                    Background = rowIdx % 2 == 0 ? B("#167A6E40") : Brushes.Transparent,
                    CornerRadius = new CornerRadius(0)
                };
                row.Children.Add(subtleBg);

                // Ribbon graphic behind the row (image when loaded, drawn otherwise)
                var ribbonGrid = new Grid
                {
                    Margin = new Thickness(-14, -2, -8, -2),
                    Visibility = System.Windows.Visibility.Collapsed,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 10,
                        ShadowDepth = 3.5,
                        Direction = 290,
                        Opacity = 0.5
                    }
                };
                // The ribbon starts collapsed and is kept on the entry as RibbonGrid. Its content
                // is the stretched ribbon bitmap when _imgRibbon has loaded, and otherwise a
                // bordered vertical gradient.
                if (_imgRibbon != null)
                {
                    var img = new Image
                    {
                        Source = _imgRibbon,
                        Stretch = Stretch.Fill
                    };
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    ribbonGrid.Children.Add(img);
                }
                else
                {
                    // Drawn fallback ribbon
                    var solidRibbon = new Border
                    {
                        CornerRadius = new CornerRadius(0, 3, 3, 0),
                        BorderBrush = B("#8A4200"),
                        BorderThickness = new Thickness(0, 1, 2, 2),
                        Background = new LinearGradientBrush(C("#F8C01A"), C("#B95700"), 90)
                    };
                    ribbonGrid.Children.Add(solidRibbon);
                }
                row.Children.Add(ribbonGrid);

                // Inner panel holding the badge and the title
                var innerRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(54, 0, 12, 0)
                };

                // Xbox button badge shown on the active row
                var buttonBadge = CreateXboxButtonBadge("A", "#C4F83A", "#56B806", 26);
                // Hidden, unlike Collapsed, keeps the badge's 26-unit width and 14-unit margin in
                // layout. The label therefore does not shift sideways when the badge is shown.
                buttonBadge.Margin = new Thickness(0, 0, 14, 0);
                buttonBadge.Visibility = System.Windows.Visibility.Hidden;
                innerRow.Children.Add(buttonBadge);

                // Embossed menu label
                var fmtLabel = new FormattedText(
                    mTitle,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new Typeface(FontMenuRow, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    24,
                    Brushes.Black
                );
                // The label text becomes geometry for the same three-layer emboss the header uses,
                // but without a stamp mask.
                var geomLabel = fmtLabel.BuildGeometry(new Point(0, 0));

                // The 0.83 horizontal LayoutTransform narrows the label. Unlike a RenderTransform,
                // it reports the narrowed width to layout, so the row's stack measures the
                // squeezed text. The grid itself is sized to the text width plus 6 and the height
                // plus 2, rounded up.
                var labelGrid = new Grid
                {
                    Width = Math.Ceiling(fmtLabel.WidthIncludingTrailingWhitespace + 6),
                    Height = Math.Ceiling(fmtLabel.Height + 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    ClipToBounds = false,
                    LayoutTransform = new ScaleTransform(0.83, 1.00)
                };

                var embossPath = new Path
                {
                    Data = geomLabel,
                    Fill = B("#EFE7C6"),
                    Stroke = B("#EFE7C6"),
                    StrokeThickness = 0.42,
                    StrokeLineJoin = PenLineJoin.Round,
                    Margin = new Thickness(0.55, 1.4, 0, 0),
                    Opacity = 0.72,
                    Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 0.65 }
                };

                // The shadow layer starts collapsed. Like the emboss and face paths, it is stored
                // on the entry so its state can be changed per row.
                var shadowPath = new Path
                {
                    Data = geomLabel,
                    Fill = B("#471700"),
                    Stroke = B("#471700"),
                    StrokeThickness = 0.55,
                    StrokeLineJoin = PenLineJoin.Round,
                    Margin = new Thickness(1.3, 1.8, 0, 0),
                    Opacity = 0.46,
                    Visibility = System.Windows.Visibility.Collapsed,
                    Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 1.8 }
                };

                // The face starts with the dark unselected gradient. Each call to
                // CreateMenuUnselectedFill gives this row its own brush instance.
                var mainPath = new Path
                {
                    Data = geomLabel,
                    Fill = CreateMenuUnselectedFill(),
                    Stroke = B("#1E1A16"),
                    StrokeThickness = 0.42,
                    StrokeLineJoin = PenLineJoin.Round
                };

                labelGrid.Children.Add(embossPath);
                labelGrid.Children.Add(shadowPath);
                labelGrid.Children.Add(mainPath);

                innerRow.Children.Add(labelGrid);

                row.Children.Add(innerRow);

                // The entry keeps references to every part whose look depends on selection. It is
                // appended in row order, matching rowIdx.
                var entry = new MenuItemEntry
                {
                    Title = mTitle,
                    PageKey = mKey,
                    RowBorder = subtleBg,
                    RibbonGrid = ribbonGrid,
                    LabelEmbossPath = embossPath,
                    LabelShadowPath = shadowPath,
                    LabelMainPath = mainPath,
                    ButtonBadge = buttonBadge
                };
                _menuItems.Add(entry);

                // The hover tint applies only while the row is not the selected one. The check
                // compares the captured rowIdx with _selectedIndex at event time, so it never
                // overwrites the selected row's styling.
                row.MouseEnter += (s, e) =>
                {
                    if (rowIdx != _selectedIndex)
                    {
                        // Subtle green hover shading
                        subtleBg.Background = B("#348E6C24");
                    }
                };
                // Leaving restores the parity shading, again skipping the selected row.
                row.MouseLeave += (s, e) =>
                {
                    if (rowIdx != _selectedIndex)
                    {
                        subtleBg.Background = rowIdx % 2 == 0 ? B("#167A6E40") : Brushes.Transparent;
                    }
                };
                // A left click hands the row index to ActivateMenu; the same index is used for
                // _menuItems.
                row.MouseLeftButtonDown += (s, e) => { ActivateMenu(rowIdx); };

                stackContainer.Children.Add(row);
            }

            root.Children.Add(stackContainer);

            return root;
        }

        /// <summary>
        /// Wraps content under a bold title and a thin rule inside a parchment-gradient border with
        /// rounded corners and a drop shadow. The caller receives the Border and places it like any
        /// element.
        /// </summary>
        private FrameworkElement CreateThemedCard(string title, UIElement content)
        {
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = FontMenu,
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                FontStretch = FontStretches.Condensed,
                Foreground = B("#6E1A12"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            body.Children.Add(new Rectangle { Height = 1.6, Fill = B("#B8A57B"), Margin = new Thickness(0, 0, 0, 10) });
            body.Children.Add(content);

            return new Border
            {
                Background = new LinearGradientBrush(C("#F4EDD6"), C("#EFE6CB"), 90),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.6),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20, 12, 20, 16),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 18,
                    ShadowDepth = 5,
                    Direction = 300,
                    Opacity = 0.45
                },
                Child = body
            };
        }

        /// <summary>
        /// Returns bitmap art when a matching image is loaded, which only "A" (_imgBtnA) and "B"
        /// (_imgBtnB) can have. Any other letter, or A or B without art, gets a drawn disc, and
        /// fillHex and strokeHex are used only in that case. The drawn ring is 8% of size with a
        /// 1.5 minimum, and the letter is 56% of size. Size 24 gives a 1.92 ring and 13.44-point
        /// text; size 18 gives 1.44, which is raised to 1.5.
        /// </summary>
        private FrameworkElement CreateXboxButtonBadge(string letter, string fillHex, string strokeHex, double size)
        {
            BitmapImage art = letter == "A" ? _imgBtnA : (letter == "B" ? _imgBtnB : null);
            if (art != null)
            {
                var img = new Image { Source = art, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                return img;
            }

            // Drawn face button: coloured disc with the letter in the glyph font
            var badge = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            badge.Children.Add(new Ellipse { Fill = B(fillHex), Stroke = B(strokeHex), StrokeThickness = Math.Max(1.5, size * 0.08) });
            badge.Children.Add(new TextBlock
            {
                Text = letter,
                FontFamily = FontGlyph,
                FontSize = size * 0.56,
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = C("#1E1A16"), BlurRadius = 2, ShadowDepth = 1, Opacity = 0.7 }
            });
            return badge;
        }

        /// <summary>
        /// Builds a Bgra32 image in which only the alpha byte of each pixel is written; the colour
        /// bytes stay 0, since the image serves as an opacity mask. Per pixel, coarse noise (16 ×
        /// 11-pixel cells) weighted 0.7 plus fine noise (4 × 3.5) weighted 0.3 gives a blotch value
        /// in 0–1. Ink ramps from 0 at blotch = cut to full at cut + 0.14: with light wear (cut
        /// 0.3), a blotch of 0.37 gives ink 0.5 and alpha 127. The seed offsets 71 and 313 keep the
        /// layers and pinholes from lining up.
        /// </summary>
        private Brush CreateDistressedStampBrush(int width, int height, int seed, bool heavyWear)
        {
            // Alpha mask of a worn rubber stamp: noise blotches fade the ink, hashed pinholes drop it
            double cut = heavyWear ? 0.46 : 0.3;
            double pinholes = heavyWear ? 0.9 : 0.965;
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double blotch = ValueNoise2D(x / 16.0, y / 11.0, seed) * 0.7 + ValueNoise2D(x / 4.0, y / 3.5, seed + 71) * 0.3;
                    double ink = Clamp01((blotch - cut) / 0.14);
                    // Pinholes: a per-pixel hash above the threshold keeps only 30% of the ink.
                    // This hits about 3.5% of pixels with light wear and about 10% with heavy
                    // wear.
                    if (Hash2D(x, y, seed + 313) > pinholes) ink *= 0.3;
                    pixels[(y * width + x) * 4 + 3] = (byte)(ink * 255);
                }
            }

            // The stride is width × 4 bytes for Bgra32, and at 96 DPI one pixel maps to one unit.
            // Freezing the bitmap and the brush makes them read-only and shareable.
            var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            bmp.Freeze();
            var brush = new ImageBrush(bmp) { Stretch = Stretch.Fill };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds the bottom bar. The mouse/keyboard prompts and the controller prompts share one
        /// grid cell, with the controller set collapsed at start, so switching input mode only
        /// needs to swap which one is visible. Both panels and the status text are kept in fields
        /// so that code can reach them. The right-hand status panel is docked first so the prompts
        /// fill the remaining width.
        /// </summary>
        private UIElement CreateFooterBar()
        {
            // Factory for the shared prompt style. It creates a new TextBlock on each call,
            // including the initially empty _footerStatus.
            Func<string, TextBlock> promptText = text => new TextBlock
            {
                Text = text,
                FontFamily = FontMenu,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                FontStretch = FontStretches.Condensed,
                Foreground = B("#EFE6CB"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 22, 0)
            };

            _footerMousePrompts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each hint is a key label drawn as a small keycap, followed by its action text.
            foreach (var hint in new[] { new[] { "Click", "Select" }, new[] { "Up/Down or W/S", "Move" }, new[] { "Enter", "Activate" }, new[] { "Esc", "Back / Cancel" }, new[] { "Drop", "a dump on the window" } })
            {
                _footerMousePrompts.Children.Add(new Border
                {
                    Background = B("#EFE6CB"),
                    BorderBrush = B("#B8A57B"),
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 0, 6, 1),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = hint[0], FontFamily = FontMenu, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = B("#2A2216") }
                });
                _footerMousePrompts.Children.Add(promptText(hint[1]));
            }

            // The buttons PollController acts on
            _footerControllerPrompts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            // Each pad entry is letter, fill colour, stroke colour and action label. Only A and B
            // can come from bitmap art, so X and Y are always drawn discs.
            foreach (var pad in new[] { new[] { "A", "#C4F83A", "#56B806", "Select" }, new[] { "B", "#FF5B45", "#B01E12", "Back" }, new[] { "X", "#4AA8FF", "#1B5FB8", "Browse Dump" }, new[] { "Y", "#FFD83A", "#B88E06", "Open Folder" } })
            {
                var badge = CreateXboxButtonBadge(pad[0], pad[1], pad[2], 24);
                badge.Margin = new Thickness(0, 0, 6, 0);
                _footerControllerPrompts.Children.Add(badge);
                _footerControllerPrompts.Children.Add(promptText(pad[3]));
            }

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _footerStatus = promptText("");
            right.Children.Add(_footerStatus);
            // The badge image is added only when one was loaded; otherwise the status text stands
            // alone.
            if (_imgSonaBadge != null)
            {
                right.Children.Add(new Image { Source = _imgSonaBadge, Height = 30, VerticalAlignment = VerticalAlignment.Center });
            }

            var dock = new DockPanel();
            DockPanel.SetDock(right, Dock.Right);
            dock.Children.Add(right);
            var prompts = new Grid();
            prompts.Children.Add(_footerMousePrompts);
            prompts.Children.Add(_footerControllerPrompts);
            dock.Children.Add(prompts);

            // The bar's gradient runs top to bottom between two mostly opaque dark tones, under a
            // 2-unit top border.
            return new Border
            {
                Background = new LinearGradientBrush(Color.FromArgb(230, 30, 22, 14), Color.FromArgb(245, 9, 9, 9), 90),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(28, 0, 24, 0),
                Child = dock
            };
        }

        /// <summary>
        /// Returns a new four-stop parchment gradient on each call, running from the top-left
        /// toward (1, 0.9).
        /// </summary>
        private Brush CreatePaperBrush()
        {
            // Flat parchment gradient
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0.9),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(C("#DFD6B4"), 0.0),
                    new GradientStop(C("#D9CEAA"), 0.45),
                    new GradientStop(C("#CFC297"), 0.88),
                    new GradientStop(C("#C4B586"), 1.00)
                }
            };
        }

        /// <summary>
        /// Clamps to the 0–1 range. A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        /// <summary>
        /// Deterministic integer hash to a value in 0–1 inclusive. The coordinates and seed are
        /// mixed with large multipliers; unchecked lets the int products wrap instead of throwing.
        /// Xor-shift and multiply steps then spread the bits, and the low 24 bits are divided by
        /// 0xFFFFFF. The same (x, y, seed) always gives the same value, which keeps the stamp
        /// pattern stable.
        /// </summary>
        private static double Hash2D(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h = (h ^ (h >> 16));
                return (h & 0x00FFFFFF) / (double)0x00FFFFFF;
            }
        }

        /// <summary>
        /// Smooth value noise in 0–1. It hashes the four integer lattice corners around (x, y),
        /// eases the fractional parts with 3t² − 2t³ and blends bilinearly, so the result is a
        /// weighted average of the corner values. For x = 2.25, xi = 2 and xf = 0.25, giving u =
        /// 0.15625. Math.Floor keeps negative inputs right: x = -0.5 uses xi = -1 and xf = 0.5.
        /// </summary>
        private static double ValueNoise2D(double x, double y, int seed)
        {
            int xi = (int)Math.Floor(x);
            int yi = (int)Math.Floor(y);
            double xf = x - xi;
            double yf = y - yi;

            double u = xf * xf * (3 - 2 * xf);
            double v = yf * yf * (3 - 2 * yf);

            double n00 = Hash2D(xi, yi, seed);
            double n10 = Hash2D(xi + 1, yi, seed);
            double n01 = Hash2D(xi, yi + 1, seed);
            double n11 = Hash2D(xi + 1, yi + 1, seed);

            double nx0 = n00 + (n10 - n00) * u;
            double nx1 = n01 + (n11 - n01) * u;
            return nx0 + (nx1 - nx0) * v;
        }
    }
}
