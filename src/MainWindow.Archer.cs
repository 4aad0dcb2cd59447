/*
 * Draws and animates the player's archer on GameCanvas: a figure built from WPF shapes, a bow, two
 * text labels and a dashed aim trajectory. CreateBow rebuilds the archer, bow and labels around
 * _bowPos, and stores the arm, hand and body shapes in fields. While aiming, UpdateBowVisual uses
 * those fields, together with the Path held in the bow canvas's Tag, to pull back the string, move
 * the drawing hand and tilt the nocked arrow. ResetBowVisual returns them to the rest pose.
 * DrawTrajectory steps a simple gravity simulation from _bowPos and replaces any earlier
 * trajectory path. CreateBow must run before the visual updates, or they find null fields and do
 * nothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        private void CreateBow()
        {
            // Removes the old figure before building a new one, so calling CreateBow again
            // replaces the archer instead of stacking copies. Any error from the removal is
            // ignored.
            if (_archerCanvas != null) { try { GameCanvas.Children.Remove(_archerCanvas); } catch { } }
            
            _archerCanvas = CreateArcherFigure();
            // The figure is 90 wide, so an X offset of 45 centres it on _bowPos. With _bowPos at
            // (400, 300), its top-left corner lands at (355, 280).
            Canvas.SetLeft(_archerCanvas, _bowPos.X - 45);
            Canvas.SetTop(_archerCanvas, _bowPos.Y - 20);
            Panel.SetZIndex(_archerCanvas, 4);
            // Each rebuild gets a fresh zero-offset TranslateTransform, so any offset other code
            // applied to the previous figure is not carried over.
            _archerCanvas.RenderTransform = new TranslateTransform(); // برای تکان دادن
            GameCanvas.Children.Add(_archerCanvas);
            // The glow is only added, never removed. Because the canvas is new on every call,
            // turning the theme off and calling CreateBow again leaves the figure without a glow.
            if (_gemUpgGoldenTheme)
            {
                _archerCanvas.Effect = new DropShadowEffect
                {
                    BlurRadius = 40,
                    ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = Color.FromRgb(251, 191, 36)
                };
            }

            // The bow uses the same X as the archer but sits 40 pixels higher, and its Z-index of
            // 5 puts it above the figure's 4.
            if (_bowCanvas != null) { try { GameCanvas.Children.Remove(_bowCanvas); } catch { } }
            _bowCanvas = CreateBowGraphic();
            Canvas.SetLeft(_bowCanvas, _bowPos.X - 45);
            Canvas.SetTop(_bowCanvas, _bowPos.Y - 60);
            Panel.SetZIndex(_bowCanvas, 5); // کمان جلوی آرچر باشد
            GameCanvas.Children.Add(_bowCanvas);
            
            // ایجاد اسم آرچر
            CreateArcherLabel();
        }

        /// <summary>
        /// Rebuilds two non-interactive labels beside the bow. The title goes to the right of the
        /// archer and the quote goes to the left. Every error, including one from the removals, is
        /// swallowed, so label trouble can never stop CreateBow.
        /// </summary>
        private void CreateArcherLabel()
        {
            try
            {
                // حذف اسم قبلی
                if (_archerLabel != null)
                {
                    // The field is cleared even if Remove throws, so a stale reference is never
                    // reused.
                    try { GameCanvas.Children.Remove(_archerLabel); } catch { }
                    _archerLabel = null;
                }
                if (_archerQuoteLabel != null)
                {
                    try { GameCanvas.Children.Remove(_archerQuoteLabel); } catch { }
                    _archerQuoteLabel = null;
                }
                if (_archerQuoteLabel != null)
                {
                    try { GameCanvas.Children.Remove(_archerQuoteLabel); } catch { }
                    _archerQuoteLabel = null;
                }

                if (GameCanvas == null) return;

                _archerLabel = new TextBlock
                {
                    Text = "🏹 آرش کمانگیر",
                    FontSize = 14,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                    Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = 1, Color = Color.FromRgb(251, 191, 36) },
                    TextAlignment = TextAlignment.Left,
                    IsHitTestVisible = false
                };
                
                // At 55 pixels right of _bowPos, the title starts just past the right edge of the
                // 90-wide figure, which ends at _bowPos.X + 45.
                Canvas.SetLeft(_archerLabel, _bowPos.X + 55);
                Canvas.SetTop(_archerLabel, _bowPos.Y + 5);
                Panel.SetZIndex(_archerLabel, 6);
                GameCanvas.Children.Add(_archerLabel);
                
                // جمله آرچر (سمت چپ، تا عرض خواست)
                _archerQuoteLabel = new TextBlock
                {
                    Text = "من آرشم، کمانم مرز ایران را می‌پاید",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.85, Color = Color.FromRgb(56, 189, 248) },
                    TextAlignment = TextAlignment.Right,
                    Width = 260,
                    IsHitTestVisible = false
                };

                // The quote is 260 wide and right-aligned at _bowPos.X - 310, so its text ends at
                // _bowPos.X - 50. That is 5 pixels left of the figure's left edge at _bowPos.X -
                // 45.
                Canvas.SetLeft(_archerQuoteLabel, _bowPos.X - 310);
                Canvas.SetTop(_archerQuoteLabel, _bowPos.Y + 5);
                Panel.SetZIndex(_archerQuoteLabel, 6);
                GameCanvas.Children.Add(_archerQuoteLabel);
            }
            catch { }
        }
        
        /// <summary>
        /// Builds the archer as a 90×120 canvas of shapes in figure-local coordinates. Children are
        /// added back to front: at equal Z-index, later children draw on top, which is why the arms
        /// and hands come last and cover the body. The body, both arms and both hands are also kept
        /// in fields so the drawing animation can move them later.
        /// </summary>
        private Canvas CreateArcherFigure()
        {
            var c = new Canvas { Width = 90, Height = 120, IsHitTestVisible = false };
            
            // رنگ‌بندی کردی - پر رنگ و واضح
            var skinBrush = new SolidColorBrush(Color.FromRgb(240, 200, 160)); // پوست
            // The clothes and trousers colours are picked once, when the figure is built. A theme
            // change therefore only shows after CreateBow rebuilds the figure.
            var clothesBrush = _gemUpgGoldenTheme
                ? new SolidColorBrush(Color.FromRgb(184, 134, 11)) // طلایی پایه‌ی بارگیری
                : new SolidColorBrush(Color.FromRgb(44, 74, 139)); // آبی پررنگ لباس
            var trousersBrush = _gemUpgGoldenTheme
                ? new SolidColorBrush(Color.FromRgb(139, 101, 8)) // شلوار طلایی تیره
                : new SolidColorBrush(Color.FromRgb(26, 46, 92)); // آبی تیره شلوار
            var accentGold = new SolidColorBrush(Color.FromRgb(251, 191, 36)); // طلایی کردی پررنگ
            var hatBrush = new SolidColorBrush(Color.FromRgb(184, 139, 58));
            var beardBrush = new SolidColorBrush(Color.FromRgb(42, 24, 10));
            var shoeBrush = new SolidColorBrush(Color.FromRgb(26, 15, 8));
            
            // بال همای زرین بر سر (نشانه ایران)
            var wing = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 45,0 Q 42,6 45,14 L 48,14 Q 51,6 45,0 Z"),
                Fill = accentGold
            };
            // This glow belongs to the wing alone and does not depend on the theme.
            wing.Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(251, 191, 36) };
            c.Children.Add(wing);
            
            // کلاه کردی ستاره‌شکل با حاشیه طلایی
            var hat = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 30,28 L 30,20 Q 45,8 60,20 L 60,28 Z"),
                Fill = hatBrush,
                Stroke = new SolidColorBrush(Color.FromRgb(107, 79, 26)),
                StrokeThickness = 1.5
            };
            c.Children.Add(hat);
            
            // حاشیه بالای کلاه
            var hatTop = new Rectangle { Width = 32, Height = 3, Fill = accentGold, RadiusX = 1.5, RadiusY = 1.5 };
            // The 32-wide rim at X 29 spans 29 to 61, just covering the hat path's sides at X 30
            // and 60.
            Canvas.SetLeft(hatTop, 29);
            Canvas.SetTop(hatTop, 26);
            c.Children.Add(hatTop);
            
            // سر (گرد، پوست روشن)
            var head = new Ellipse { Width = 24, Height = 22, Fill = skinBrush };
            // The 24-wide head at X 33 is centred on the figure's midline at X 45.
            Canvas.SetLeft(head, 33);
            Canvas.SetTop(head, 28);
            c.Children.Add(head);
            
            // چشمان مهربونتر (گرد)
            var eyeL = new Ellipse { Width = 3, Height = 4, Fill = Brushes.Black };
            Canvas.SetLeft(eyeL, 40);
            Canvas.SetTop(eyeL, 36);
            c.Children.Add(eyeL);
            var eyeR = new Ellipse { Width = 3, Height = 4, Fill = Brushes.Black };
            Canvas.SetLeft(eyeR, 48);
            Canvas.SetTop(eyeR, 36);
            c.Children.Add(eyeR);
            
            // ریش پروفسور (V-neck) بدون بوم - شکل پروفسوری
            var beard = new Polygon();
            // The beard starts at Y 46, on the mustache line, and its tip at (45, 62) stays on the
            // midline.
            beard.Points = new PointCollection
            {
                new Point(36, 46),
                new Point(54, 46),
                new Point(50, 60),
                new Point(45, 62),
                new Point(40, 60)
            };
            beard.Fill = beardBrush;
            c.Children.Add(beard);
            
            // سبیل (یک خط تیره زیر دماغ)
            var mustache = new Line { X1 = 40, Y1 = 46, X2 = 50, Y2 = 46 };
            mustache.Stroke = beardBrush;
            mustache.StrokeThickness = 2;
            mustache.StrokeStartLineCap = PenLineCap.Round;
            mustache.StrokeEndLineCap = PenLineCap.Round;
            c.Children.Add(mustache);
            
            // گلو
            var neck = new Rectangle { Width = 10, Height = 8, Fill = skinBrush };
            Canvas.SetLeft(neck, 40);
            Canvas.SetTop(neck, 50);
            c.Children.Add(neck);
            
            // بدن (گرد، لباس سنتی کردی)
            _archerBody = new Rectangle { Width = 48, Height = 45, Fill = clothesBrush, RadiusX = 8, RadiusY = 8 };
            // The body is 48 wide at X 21, spanning 21 to 69 and centred on X 45. The stripe, belt
            // and buckle are placed relative to that span.
            Canvas.SetLeft(_archerBody, 21);
            Canvas.SetTop(_archerBody, 56);
            c.Children.Add(_archerBody);
            
            // نوار بدن در وسط
            var bodyStripe = new Rectangle { Width = 3, Height = 40, Fill = accentGold };
            Canvas.SetLeft(bodyStripe, 43);
            Canvas.SetTop(bodyStripe, 58);
            c.Children.Add(bodyStripe);
            
            // شانه‌ها
            var shoulderL = new Ellipse { Width = 20, Height = 12, Fill = hatBrush };
            Canvas.SetLeft(shoulderL, 18);
            Canvas.SetTop(shoulderL, 55);
            c.Children.Add(shoulderL);
            var shoulderR = new Ellipse { Width = 20, Height = 12, Fill = hatBrush };
            Canvas.SetLeft(shoulderR, 52);
            Canvas.SetTop(shoulderR, 55);
            c.Children.Add(shoulderR);
            
            // کمر بند (طلایی)
            var belt = new Rectangle { Width = 50, Height = 6, Fill = accentGold, RadiusX = 2, RadiusY = 2 };
            Canvas.SetLeft(belt, 20);
            Canvas.SetTop(belt, 92);
            c.Children.Add(belt);
            
            // قفل بند (گل طلایی)
            var buckle = new Ellipse { Width = 8, Height = 8, Fill = trousersBrush, Stroke = accentGold, StrokeThickness = 1.5 };
            // The buckle is 8 wide at X 41, so it is centred on X 45 over the 6-high belt at Y 92.
            Canvas.SetLeft(buckle, 41);
            Canvas.SetTop(buckle, 91);
            c.Children.Add(buckle);
            
            // ران‌های (رنگ شلوار)
            var legL = new Rectangle { Width = 14, Height = 26, Fill = trousersBrush, RadiusX = 3, RadiusY = 3 };
            Canvas.SetLeft(legL, 28);
            Canvas.SetTop(legL, 98);
            c.Children.Add(legL);
            var legR = new Rectangle { Width = 14, Height = 26, Fill = trousersBrush, RadiusX = 3, RadiusY = 3 };
            Canvas.SetLeft(legR, 48);
            Canvas.SetTop(legR, 98);
            c.Children.Add(legR);
            
            // پاپوش (چکمه‌ها)
            var shoeL = new Rectangle { Width = 18, Height = 8, Fill = shoeBrush, RadiusX = 3, RadiusY = 3 };
            Canvas.SetLeft(shoeL, 26);
            Canvas.SetTop(shoeL, 118);
            c.Children.Add(shoeL);
            var shoeR = new Rectangle { Width = 18, Height = 8, Fill = shoeBrush, RadiusX = 3, RadiusY = 3 };
            Canvas.SetLeft(shoeR, 46);
            Canvas.SetTop(shoeR, 118);
            c.Children.Add(shoeR);
            
            // بازوهای آرچر (پر رنگ) - بازوی چپ نگه دار کمان
            _archerLeftArm = new Line { X1 = 25, Y1 = 68, X2 = 10, Y2 = 28 };
            _archerLeftArm.Stroke = clothesBrush;
            _archerLeftArm.StrokeThickness = 10;
            _archerLeftArm.StrokeStartLineCap = PenLineCap.Round;
            _archerLeftArm.StrokeEndLineCap = PenLineCap.Round;
            c.Children.Add(_archerLeftArm);
            
            // دست نگه دار کمان
            _archerLeftHand = new Ellipse { Width = 10, Height = 10, Fill = skinBrush };
            Canvas.SetLeft(_archerLeftHand, 5);
            Canvas.SetTop(_archerLeftHand, 23);
            c.Children.Add(_archerLeftHand);
            
            // بازوی راست کشنده‌ی زه
            _archerRightArm = new Line { X1 = 65, Y1 = 68, X2 = 80, Y2 = 15 };
            _archerRightArm.Stroke = clothesBrush;
            _archerRightArm.StrokeThickness = 10;
            _archerRightArm.StrokeStartLineCap = PenLineCap.Round;
            _archerRightArm.StrokeEndLineCap = PenLineCap.Round;
            c.Children.Add(_archerRightArm);
            
            // دست کشنده‌ی زه
            _archerRightHand = new Ellipse { Width = 10, Height = 10, Fill = skinBrush };
            Canvas.SetLeft(_archerRightHand, 75);
            Canvas.SetTop(_archerRightHand, 10);
            c.Children.Add(_archerRightHand);
            
            return c;
        }
        
        // --- Visual Logic ---
        private void UpdateBowVisual(Vector drawVec)
        {
            try
            {
                // The bow canvas's Tag is expected to hold the string Path. If it doesn't, nothing
                // is animated.
                if (_bowCanvas?.Tag is not Path bowString) return;
                if (!IsFiniteVector(drawVec)) return;
                double len = drawVec.Length;
                if (!double.IsFinite(len)) return;
                
                // The pull fraction t is capped at 1. A drag of half MaxDragDistance gives t =
                // 0.5, and any drag longer than MaxDragDistance gives t = 1.
                double t = Math.Min(len / MaxDragDistance, 1.0);
                
                // کشش تیزتر - کمان واکنش سریع‌تری نشان دهد
                double stringX = 25 + t * 70; // از 25 تا 95 کشش بیشتر
                if (!double.IsFinite(stringX)) return;

                // انیمیشن کشش - تیزتر
                bowString.Data = Geometry.Parse(
                    string.Create(CultureInfo.InvariantCulture,
                        $"M 10,25 L 45,{stringX:0.##} L 80,25"));
                
                // انیمیشن دست آرچر - به طور دینامیک
                if (_archerRightArm != null && _archerRightHand != null)
                {
                    // handY feeds Y2, so the hand moves down from 15 to 50 while X2 goes from 78 to
                    // 70. At t = 0.5: Y2 = 32.5, X2 = 74, and the hand's top-left is (69, 27.5).
                    double handY = 15 + t * 35; // از 15 تا 50 حرکت بیشتر
                    double handX = 78 - t * 8; // از 78 تا 70 حرکت بیشتر
                    _archerRightArm.Y2 = handY;
                    _archerRightArm.X2 = handX;
                    
                    // The hand is 10×10, so subtracting 5 from each coordinate keeps it centred on
                    // the arm's moving end point.
                    Canvas.SetLeft(_archerRightHand, handX - 5);
                    Canvas.SetTop(_archerRightHand, handY - 5);
                }
                
                // نمایش تیر روی زه کمان
                if (_arrowInBow != null)
                {
                    _arrowInBow.Visibility = Visibility.Visible;
                    // The arrow follows the string's middle point. Its top is stringX - 24, so at
                    // rest it sits at 1 and at full pull at 71.
                    Canvas.SetLeft(_arrowInBow, 39);
                    Canvas.SetTop(_arrowInBow, stringX - 24);
                    
                    // Align Arrow with Drag (Release Angle) با زاویه دقیق
                    if (len > 0.1)
                    {
                        // Atan2 gives the drag direction in degrees, and adding 90 sets the
                        // arrow's rotation. A drag straight down, (0, 50), gives 90 + 90 = 180. A
                        // drag to the left, (-50, 0), gives 180 + 90 = 270.
                        double angle = Math.Atan2(drawVec.Y, drawVec.X) * 180 / Math.PI + 90;
                        if (!double.IsFinite(angle)) return;
                        // The angle only takes effect if the arrow's RenderTransform is a
                        // RotateTransform. Otherwise the arrow keeps its current rotation.
                        if (_arrowInBow.RenderTransform is RotateTransform rt) rt.Angle = angle;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed frame leaves the current visuals
                // as they are.
                Services.AppLogger.Warning("UpdateBowVisual failed: " + ex.Message, "GAME");
            }
        }

        private void ResetBowVisual()
        {
            try
            {
                if (_bowCanvas?.Tag is not Path bowString) return;
                // The flat string matches the t = 0 state of UpdateBowVisual, with its middle
                // point at Y 25.
                bowString.Data = Geometry.Parse("M 10,25 L 45,25 L 80,25");
                if (_arrowInBow != null) _arrowInBow.Visibility = Visibility.Hidden;
                
                // بازگشت دست آرچر به حالت اصلی
                if (_archerRightArm != null && _archerRightHand != null)
                {
                    // These values match UpdateBowVisual at t = 0: end point (78, 15) and hand
                    // top-left (73, 10). This is the idle drawing pose, which is not the (80, 15)
                    // end point CreateArcherFigure builds.
                    _archerRightArm.Y2 = 15;
                    _archerRightArm.X2 = 78;
                    Canvas.SetLeft(_archerRightHand, 73);
                    Canvas.SetTop(_archerRightHand, 10);
                }
            }
            catch (Exception ex)
            {
                Services.AppLogger.Warning("ResetBowVisual failed: " + ex.Message, "GAME");
            }
        }

        // --- Trajectory Logic ---
        private void DrawTrajectory(Vector shootVec)
        {
            try
            {
                // The old path is removed first, so early returns for short or invalid vectors
                // still leave no stale trajectory on screen.
                ClearTrajectory(); // پاک کردن مسیر قبلی
                if (!IsFiniteVector(shootVec)) return;
                if (shootVec.Length < 10) return; // مسیر فقط برای کشش زیاد نمایش داده شود
                // The preview uses the same speed multiplier as the shot. Each of up to 40 steps
                // adds Gravity to the vertical velocity and then moves by the new velocity.
                Vector v = shootVec * GetEffectiveArrowSpeedMultiplier();
                var pos = _bowPos;
                var seg = new PolyLineSegment();
                for(int i=0; i<40; i++)
                {
                    // Gravity is applied before the move. With v = (10, -10) and Gravity g, the
                    // first point is _bowPos + (10, g - 10).
                    v.Y += Gravity;
                    pos.X += v.X;
                    pos.Y += v.Y;
                    if (!double.IsFinite(pos.X) || !double.IsFinite(pos.Y)) break;
                    // Tracing stops once the arc is more than 50 pixels above the top or beyond
                    // either side. There is no bottom limit, so a downward arc runs all 40 steps.
                    if (pos.Y < -50 || pos.X < -50 || pos.X > GameCanvas.ActualWidth + 50) break;
                    seg.Points.Add(pos);
                }
                // A line needs at least two points. If fewer are collected, nothing is drawn, and
                // the field stays null after the clear.
                if (seg.Points.Count < 2) return;
                
                // The figure starts at _bowPos itself, so the drawn line begins at the bow rather
                // than at the first simulated point.
                var fig = new PathFigure { StartPoint = _bowPos };
                fig.Segments.Add(seg);
                _trajectoryPath = new Path {
                    Data = new PathGeometry(new[] { fig }),
                    Stroke = new SolidColorBrush(Color.FromArgb(170, 139, 92, 246)),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 3, 5 },
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.6, Color = Color.FromRgb(139, 92, 246) }
                };
                GameCanvas.Children.Add(_trajectoryPath);
            }
            catch (Exception ex)
            {
                Services.AppLogger.Warning("DrawTrajectory failed: " + ex.Message, "GAME");
            }
        }
        
        private void ClearTrajectory()
        {
             // The field is cleared even if Remove throws, so DrawTrajectory can always start from
             // a clean state.
             if (_trajectoryPath != null) { try { GameCanvas.Children.Remove(_trajectoryPath); } catch { } _trajectoryPath = null; }
        }
    }
}
