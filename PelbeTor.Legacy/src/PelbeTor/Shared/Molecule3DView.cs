/*
 * Shows a molecule as a rotatable, zoomable 3D ball-and-stick model inside a WPF control. SetModel
 * checks the atoms and bonds, centres them, and builds one frozen model group from shared sphere
 * and cylinder meshes, coloured by element. Yaw, pitch, zoom and radius live in fields. Rotation,
 * zoom and reset all end in UpdateState, which reapplies the orthographic camera and rotation and
 * refreshes the labels and accessibility help text. SetModel calls Clear first, so a rejected
 * model leaves the view empty, and SetLanguage switches every visible and automation text between
 * Spanish and English.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PelbeTor.Shared;

public sealed class Molecule3DView : UserControl
{
 /// <summary>
 /// Unit meshes are built once and frozen, so all instances share them. Each atom or bond gets its
 /// own transform instead of its own geometry.
 /// </summary>
 static readonly MeshGeometry3D Sphere = MakeSphere();
 static readonly MeshGeometry3D Cylinder = MakeCylinder();
 /// <summary>
 /// The viewport ignores hit testing so that mouse input reaches the surrounding surface, which
 /// handles dragging and the wheel.
 /// </summary>
 readonly Viewport3D viewport = new() { IsHitTestVisible = false, ClipToBounds = true }; readonly OrthographicCamera camera = new(); readonly ModelVisual3D molecule = new();
 readonly InputSurface surface = new() { Focusable = true, Background = Brushes.White, Height = 165, Cursor = Cursors.Hand };
 readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }; readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap }; readonly TextBlock instructions = new() { TextWrapping = TextWrapping.Wrap };
 readonly Button zoomIn = new() { Content = "+" }; readonly Button zoomOut = new() { Content = "−" }; readonly Button reset = new();
 /// <summary>
 /// orientation drives the molecule's RotateTransform3D, so setting its Quaternion in UpdateCamera
 /// turns the model without rebuilding it.
 /// </summary>
 readonly QuaternionRotation3D orientation = new(); string canonical = "", method = ""; int atomCount, bondCount;
 /// <summary>
 /// radius is the bounding radius of the centred model plus a margin, and camera width and distance
 /// scale with it. last holds the previous mouse position during a drag.
 /// </summary>
 double yaw, pitch, zoom = 1, radius = 1; bool spanish; Point last;
 public Molecule3DView()
 {
  StackPanel panel = new(); Content = panel;
  Model3DGroup lights = new(); lights.Children.Add(new AmbientLight(Color.FromRgb(115, 115, 115))); lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-.5, -.7, -1))); lights.Freeze();
  viewport.Camera = camera; viewport.Children.Add(new ModelVisual3D { Content = lights }); viewport.Children.Add(molecule);
  molecule.Transform = new RotateTransform3D(orientation); surface.Child = viewport; panel.Children.Add(surface);
  WrapPanel buttons = new() { Margin = new Thickness(0, 3, 0, 2) };
  foreach (Button b in new[] { zoomOut, zoomIn, reset }) { b.MinWidth = 27; b.Padding = new Thickness(5, 1, 5, 1); b.Margin = new Thickness(0, 0, 3, 0); buttons.Children.Add(b); }
  panel.Children.Add(buttons); panel.Children.Add(state); panel.Children.Add(status); panel.Children.Add(instructions);
  Identify(surface, "Molecule3DCanvas"); Identify(state, "Molecule3DState"); Identify(status, "Molecule3DStatus"); Identify(zoomIn, "Molecule3DZoomIn"); Identify(zoomOut, "Molecule3DZoomOut"); Identify(reset, "Molecule3DReset");
  zoomIn.Click += (_, _) => ZoomBy(1.25); zoomOut.Click += (_, _) => ZoomBy(.8); reset.Click += (_, _) => ResetView(); surface.SizeChanged += (_, _) => UpdateCamera();
  // Dragging starts only when a model is loaded. Mouse capture keeps MouseMove events arriving
  // even after the pointer leaves the surface.
  surface.MouseLeftButtonDown += (_, e) => { if (atomCount == 0) return; surface.Focus(); last = e.GetPosition(surface); surface.CaptureMouse(); e.Handled = true; };
  // Each pixel of movement turns the model 0.7 degrees, so a 10-pixel drag to the right adds 7 to
  // yaw.
  surface.MouseMove += (_, e) => { if (!surface.IsMouseCaptured) return; var p = e.GetPosition(surface); var d = p - last; last = p; RotateBy(d.X * .7, d.Y * .7); };
  surface.MouseLeftButtonUp += (_, e) => { if (surface.IsMouseCaptured) { surface.ReleaseMouseCapture(); e.Handled = true; } };
  // A Delta of 120 is one notch and gives a factor of 1.18. Two notches back (-240) give 1.18^-2 ≈
  // 0.72.
  surface.MouseWheel += (_, e) => { if (atomCount == 0) return; ZoomBy(Math.Pow(1.18, e.Delta / 120.0)); e.Handled = true; };
  // Keys not listed here return before Handled is set, so they still bubble to other handlers.
  surface.KeyDown += (_, e) => { if (atomCount == 0) return; switch (e.Key) { case Key.Left: RotateBy(-15, 0); break; case Key.Right: RotateBy(15, 0); break; case Key.Up: RotateBy(0, -15); break; case Key.Down: RotateBy(0, 15); break; case Key.Add: case Key.OemPlus: ZoomBy(1.25); break; case Key.Subtract: case Key.OemMinus: ZoomBy(.8); break; case Key.Home: ResetView(); break; default: return; } e.Handled = true; };
  // Clear empties the view, and SetLanguage then fills in the texts and ends in UpdateState.
  Clear(); SetLanguage(false);
 }
 static void Identify(FrameworkElement e, string name) { e.Name = name; AutomationProperties.SetAutomationId(e, name); }
 string T(string es, string en) => spanish ? es : en;
 public void SetLanguage(bool isSpanish) { spanish = isSpanish; reset.Content = T("Restablecer", "Reset"); AutomationProperties.SetName(zoomIn, T("Acercar", "Zoom in")); AutomationProperties.SetName(zoomOut, T("Alejar", "Zoom out")); AutomationProperties.SetName(surface, T("Modelo molecular 3D", "3D molecular model")); instructions.Text = T("Arrastra o usa las flechas para girar. Usa la rueda o +/− para ampliar.", "Drag or use the arrow keys to rotate. Use the wheel or +/− to zoom."); UpdateState(); }
 /// <summary>
 /// Resetting radius to 1 gives the camera a sane size while nothing is shown.
 /// </summary>
 public void Clear() { if (surface.IsMouseCaptured) surface.ReleaseMouseCapture(); molecule.Content = null; canonical = method = ""; atomCount = bondCount = 0; radius = 1; ResetView(); }
 public void SetModel(string canonicalSmiles, string sourceMethod, Molecule3DAtom[] atoms, Molecule3DBond[] bonds)
 {
  // Clear runs before validation, so bad input throws ArgumentException and leaves an empty view.
  // Every atom needs an element and finite coordinates, and every bond needs two distinct in-range
  // indices and a finite positive order.
  Clear(); if (string.IsNullOrWhiteSpace(canonicalSmiles) || string.IsNullOrWhiteSpace(sourceMethod) || atoms == null || atoms.Length == 0 || bonds == null || atoms.Any(a => a == null || string.IsNullOrWhiteSpace(a.Element) || !Finite(a.X) || !Finite(a.Y) || !Finite(a.Z)) || bonds.Any(b => b == null || b.A < 0 || b.B < 0 || b.A >= atoms.Length || b.B >= atoms.Length || b.A == b.B || !Finite(b.Order) || b.Order <= 0)) throw new ArgumentException("Invalid 3D molecular geometry.");
  // The centre is the bounding-box midpoint, not the mean. X values from -1 to 3 centre at 1.
  Vector3D centre = new((atoms.Min(a => a.X) + atoms.Max(a => a.X)) / 2, (atoms.Min(a => a.Y) + atoms.Max(a => a.Y)) / 2, (atoms.Min(a => a.Z) + atoms.Max(a => a.Z)) / 2); Point3D[] p = atoms.Select(a => new Point3D(a.X, a.Y, a.Z) - centre).ToArray();
  // Each distinct element symbol gets one material. The ordinal comparison treats "Cl" and "CL" as
  // different keys.
  Model3DGroup g = new(); Dictionary<string, Material> materials = new(StringComparer.Ordinal); foreach (var a in atoms) if (!materials.ContainsKey(a.Element)) materials.Add(a.Element, MaterialFor(a.Element));
  // The unit sphere is scaled to radius 0.23 for hydrogen and 0.36 for every other element, then
  // moved onto the atom.
  for (int i = 0; i < atoms.Length; i++) { double scale = atoms[i].Element == "H" ? .23 : .36; Matrix3D m = Matrix3D.Identity; m.Scale(new Vector3D(scale, scale, scale)); m.Translate((Vector3D)p[i]); g.Children.Add(Shape(Sphere, materials[atoms[i].Element], m)); }
  foreach (Molecule3DBond b in bonds)
  {
   // side is perpendicular to the bond and spreads out parallel lines. When the bond runs nearly
   // along Y, X is used as the reference so the cross product does not vanish.
   Point3D a = p[b.A], c = p[b.B]; Vector3D axis = c - a; if (axis.Length < 1e-6) throw new ArgumentException("Coincident bonded atoms."); axis.Normalize(); Vector3D side = Vector3D.CrossProduct(axis, Math.Abs(axis.Y) < .85 ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0)); side.Normalize();
   // An order within 0.05 of 1.5 counts as aromatic and draws two lines. Other orders are rounded
   // and clamped to 1..3: 2.4 gives 2, 0.3 gives 1, 5 gives 3.
   bool kekule = Math.Abs(b.Order - 1.5) < .05; int lines = kekule ? 2 : Math.Max(1, Math.Min(3, (int)Math.Round(b.Order)));
   for (int line = 0; line < lines; line++)
   {
    // Offsets are centred on the bond axis: two lines sit at ±0.085 and three at -0.17, 0 and
    // 0.17.
    Vector3D off = side * ((line - (lines - 1) * .5) * .17); Point3D pa = a + off, pc = c + off, mid = pa + (pc - pa) * .5;
    // The second aromatic line becomes four dashes, each from 3.5% to 17% into its quarter of the
    // bond. The first two take atom A's colour and the last two atom B's.
    if (kekule && line == 1) { for (int j = 0; j < 4; j++) AddCylinder(g, pa + (pc - pa) * (j * .25 + .035), pa + (pc - pa) * (j * .25 + .17), .042, materials[atoms[j < 2 ? b.A : b.B].Element]); continue; }
    // Each line is split at its midpoint so each half takes its own atom's colour. A lone line is
    // drawn thicker than multiple ones.
    double r = lines == 1 ? .087 : .055; AddCylinder(g, pa, mid, r, materials[atoms[b.A].Element]); AddCylinder(g, mid, pc, r, materials[atoms[b.B].Element]);
   }
  }
  // Adding 0.48 to the farthest atom distance leaves room beyond the largest sphere (0.36) for
  // framing.
  g.Freeze(); molecule.Content = g; atomCount = atoms.Length; bondCount = bonds.Length; canonical = canonicalSmiles; method = sourceMethod; radius = p.Max(q => ((Vector3D)q).Length) + .48; ResetView();
 }
 static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
 /// <summary>
 /// BackMaterial matches the front so inner faces of the open cylinders still render.
 /// </summary>
 static GeometryModel3D Shape(MeshGeometry3D mesh, Material material, Matrix3D matrix) { GeometryModel3D m = new(mesh, material) { BackMaterial = material }; m.Transform = new MatrixTransform3D(matrix); return m; }
 static void AddCylinder(Model3DGroup g, Point3D a, Point3D b, double r, Material material)
 {
  Vector3D v = b - a, dir = v; dir.Normalize(); Vector3D side = Vector3D.CrossProduct(dir, Math.Abs(dir.Y) < .85 ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0)); side.Normalize(); Vector3D up = Vector3D.CrossProduct(dir, side);
  // The matrix maps the unit cylinder's X and Y onto side·r and up·r and its Z range 0..1 onto the
  // segment a→b.
  Matrix3D m = new(side.X * r, side.Y * r, side.Z * r, 0, up.X * r, up.Y * r, up.Z * r, 0, v.X, v.Y, v.Z, 0, a.X, a.Y, a.Z, 1); g.Children.Add(Shape(Cylinder, material, m));
 }
 static Material MaterialFor(string e) { string c = e switch { "C" => "#434a55", "H" => "#d3dbe4", "N" => "#416ddb", "O" => "#d33639", "S" => "#e3ba27", "P" => "#e88629", "Cl" => "#3b9d50", "F" => "#70c65c", "Br" => "#aa4b36", "I" => "#8956ad", "Si" => "#c69a73", _ => "#7197a2" }; DiffuseMaterial m = new(new SolidColorBrush((Color)ColorConverter.ConvertFromString(c))); m.Freeze(); return m; }
 /// <summary>
 /// Builds a UV sphere with 12 stacks and 20 slices, where each position equals its normal. It has
 /// (12+1)·(20+1) = 273 vertices, with the seam column duplicated.
 /// </summary>
 static MeshGeometry3D MakeSphere() { MeshGeometry3D m = new(); int st = 12, sl = 20; for (int a = 0; a <= st; a++) for (int b = 0; b <= sl; b++) { double pa = Math.PI * a / st, th = 2 * Math.PI * b / sl; Vector3D n = new(Math.Sin(pa) * Math.Cos(th), Math.Cos(pa), Math.Sin(pa) * Math.Sin(th)); m.Positions.Add((Point3D)n); m.Normals.Add(n); } for (int a = 0; a < st; a++) for (int b = 0; b < sl; b++) { int i = a * (sl + 1) + b; Triangle(m, i, i + 1, i + sl + 1); Triangle(m, i + 1, i + sl + 2, i + sl + 1); } m.Freeze(); return m; }
 /// <summary>
 /// Builds an open tube of 12 segments with no end caps, running from z=0 to z=1 with radial
 /// normals.
 /// </summary>
 static MeshGeometry3D MakeCylinder() { MeshGeometry3D m = new(); int s = 12; for (int i = 0; i <= s; i++) { Vector3D n = new(Math.Cos(i * 2 * Math.PI / s), Math.Sin(i * 2 * Math.PI / s), 0); m.Positions.Add(new Point3D(n.X, n.Y, 0)); m.Positions.Add(new Point3D(n.X, n.Y, 1)); m.Normals.Add(n); m.Normals.Add(n); } for (int i = 0; i < s; i++) { int k = 2 * i; Triangle(m, k, k + 2, k + 1); Triangle(m, k + 2, k + 3, k + 1); } m.Freeze(); return m; }
 static void Triangle(MeshGeometry3D mesh, int a, int b, int c) { mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(c); }
 void ResetView() { yaw = pitch = 0; zoom = 1; UpdateState(); }
 /// <summary>
 /// The remainder keeps both angles strictly between -360 and 360.
 /// </summary>
 void RotateBy(double dx, double dy) { yaw = (yaw + dx) % 360; pitch = (pitch + dy) % 360; UpdateState(); }
 /// <summary>
 /// Zoom is clamped to 0.35..4, so repeated 1.25 steps stop at 400%.
 /// </summary>
 void ZoomBy(double factor) { zoom = Math.Max(.35, Math.Min(4, zoom * factor)); UpdateState(); }
 /// <summary>
 /// Width widens with the aspect ratio only when the surface is wider than tall. With radius 2, a
 /// 300×165 surface and zoom 1, the width is 2.15·2·1.82 ≈ 7.8. The far plane at 8r+1 covers the
 /// whole model seen from 4r. Pitch about X is composed with yaw about Y.
 /// </summary>
 void UpdateCamera() { double aspect = surface.ActualHeight > 0 ? Math.Max(1, surface.ActualWidth / surface.ActualHeight) : 1; camera.Width = 2.15 * radius * aspect / zoom; camera.Position = new Point3D(0, 0, 4 * radius); camera.LookDirection = new Vector3D(0, 0, -1); camera.UpDirection = new Vector3D(0, 1, 0); camera.NearPlaneDistance = .02; camera.FarPlaneDistance = 8 * radius + 1; orientation.Quaternion = new Quaternion(new Vector3D(1, 0, 0), pitch) * new Quaternion(new Vector3D(0, 1, 0), yaw); }
 /// <summary>
 /// The buttons are disabled without a model. The state text uses invariant culture so number
 /// formatting does not follow the user's locale.
 /// </summary>
 void UpdateState() { UpdateCamera(); bool has = atomCount > 0; zoomIn.IsEnabled = zoomOut.IsEnabled = reset.IsEnabled = has; state.Text = has ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1:0}° / {2:0}° · Zoom {3:0}%", T("Vista", "View"), yaw, pitch, zoom * 100) : ""; status.Text = has ? canonical + " · " + atomCount + T(" átomos", " atoms") + " · " + bondCount + T(" enlaces", " bonds") + " · " + method : ""; instructions.Visibility = has ? Visibility.Visible : Visibility.Collapsed; AutomationProperties.SetHelpText(surface, has ? status.Text + " · " + state.Text : ""); }
 /// <summary>
 /// A Border creates no automation peer by default. This one supplies a FrameworkElement peer so
 /// the surface's AutomationId, name and help text are exposed.
 /// </summary>
 sealed class InputSurface : Border { protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this); }
}
