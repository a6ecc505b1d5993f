using System.Drawing;
using BetterPictureAddon.Rendering;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SCOverlay.API;
using Size = SixLabors.ImageSharp.Size;
using PointF = System.Drawing.PointF;
using Point = System.Drawing.Point;
using FontFamily = SixLabors.Fonts.FontFamily;
using SystemFonts = SixLabors.Fonts.SystemFonts;

namespace BetterPictureAddon.Editor.Managers;

/// <summary>
/// Holds one watermark at a time, either text or image. Its position is in image pixels, not
/// picture-box pixels.
/// </summary>
public class WatermarkManager
{
    public bool IsEnabled { get; set; }
    private string? _text;
    private Image<Rgba32>? _image;
    private PointF _position = new PointF(50, 50);
    private float _opacity = 0.7f;
    /// <summary>
    /// Fraction used for sizing; the size slider maps 0–100 to 0–0.4.
    /// </summary>
    private float _size = 0.1f;

    private bool _isDragging = false;
    private PointF _dragStartImagePosition;
    private Point _dragStartMousePosition;
    
    private readonly EditorForm _parentForm;
    private readonly IAddonHost _host;
    private readonly FontFamily _fontFamily;

    public WatermarkManager(EditorForm parentForm, string addonPath, IAddonHost host)
    {
        _parentForm = parentForm;
        _host = host;

        // Falls back to the first installed family when Arial is absent. First() throws if no
        // fonts are installed.
        if (!SystemFonts.TryGet("Arial", out var arial)) arial = SystemFonts.Families.First(); _fontFamily = arial;
    }

    /// <summary>
    /// Slider 70 gives opacity 0.7.
    /// </summary>
    public void UpdateOpacity(int sliderValue) => _opacity = sliderValue / 100f;
    /// <summary>
    /// Slider 50 gives 0.5 × 0.4 = 0.2.
    /// </summary>
    public void UpdateSize(int sliderValue) => _size = (sliderValue / 100f) * 0.4f;

    public void SetTextWatermark()
    {
        // Dialog layout is given at 96 DPI and scaled by the host factor, e.g. 300 at 1.5 becomes
        // 450.
        int Scale(int value) => (int)(value * _host.DpiScale);

        using (var textForm = new Form())
        {
            textForm.Width = Scale(300);
            textForm.Height = Scale(150);
            textForm.Text = "Enter Watermark Text";
            textForm.Font = _host.Theme_TextFont;

            var textBox = new TextBox { Left = Scale(20), Top = Scale(20), Width = Scale(250) };
            var okButton = new Button { Text = "OK", Left = Scale(190), Top = Scale(60), DialogResult = DialogResult.OK, Size = new System.Drawing.Size(Scale(80), Scale(30)) };
            
            textForm.Controls.AddRange(new Control[] { textBox, okButton });

            if (_parentForm.ShowDialogTemporarily(textForm) == DialogResult.OK)
            {
                _text = textBox.Text;
                // Choosing text replaces any image watermark, so the image is disposed here.
                _image?.Dispose();
                _image = null;
            }
        }
    }

    public void SetImageWatermark()
    {
        using var openFileDialog = new OpenFileDialog { Filter = "PNG Images|*.png" };
        if (openFileDialog.ShowDialog() == DialogResult.OK)
        {
            // Choosing an image clears the text; only one kind is active at a time. A previous
            // image is disposed.
            _image?.Dispose();
            _image = SixLabors.ImageSharp.Image.Load<Rgba32>(openFileDialog.FileName);
            _text = null;
        }
    }

    public void HandleMouseDown(MouseEventArgs e, System.Drawing.Size pictureBoxSize, Size imageSize)
    {
        if (!IsEnabled) return;

        // Offsets are measured from the press point, not from the last move, so rounding does not
        // build up over a drag.
        _isDragging = true;
        _dragStartMousePosition = e.Location;
        _dragStartImagePosition = _position;
    }

    public void HandleMouseMove(MouseEventArgs e, System.Drawing.Size pictureBoxSize, Size imageSize)
    {
        if (!_isDragging) return;

        float deltaX = e.Location.X - _dragStartMousePosition.X;
        float deltaY = e.Location.Y - _dragStartMousePosition.Y;
        
        // Converts picture-box pixels to image pixels. For example, a 10 px move on a 500 px box
        // showing a 2000 px image shifts the watermark by 40 px.
        float deltaImageX = deltaX * ((float)imageSize.Width / pictureBoxSize.Width);
        float deltaImageY = deltaY * ((float)imageSize.Height / pictureBoxSize.Height);

        _position = new PointF(_dragStartImagePosition.X + deltaImageX, _dragStartImagePosition.Y + deltaImageY);
    }

    /// <summary>
    /// When enabled, blends the watermark onto the image at _opacity with its top-left corner at
    /// _position. Text is _size × the image height tall; an image watermark is scaled to _size ×
    /// the image width, keeping its aspect ratio.
    /// </summary>
    public void ApplyWatermark(Image<Rgba32> image)
    {
        if (!IsEnabled) return;
        using var mark = CreateWatermarkImage(image.Size());
        if (mark == null) return;
        var location = new SixLabors.ImageSharp.Point((int)_position.X, (int)_position.Y);
        // DrawImage clips a watermark that overlaps the edge but throws for one dragged wholly
        // off the image.
        if (!new SixLabors.ImageSharp.Rectangle(location, mark.Size()).IntersectsWith(image.Bounds())) return;
        image.Mutate(ctx => ctx.DrawImage(mark, location, _opacity));
    }

    /// <summary>
    /// The watermark at its drawn size, or null when neither text nor image is set. ImageSharp
    /// alone cannot draw text, so the text is rendered white with System.Drawing into a
    /// transparent bitmap, which is then loaded as an ImageSharp image.
    /// </summary>
    private Image<Rgba32>? CreateWatermarkImage(Size imageSize)
    {
        if (_image != null) return _image.Clone(ctx => ctx.Resize(Math.Max(1, (int)(imageSize.Width * _size)), 0));
        if (string.IsNullOrEmpty(_text)) return null;

        using var font = new System.Drawing.Font(_fontFamily.Name, Math.Max(1f, imageSize.Height * _size), GraphicsUnit.Pixel);
        System.Drawing.SizeF textSize;
        using (var probe = new Bitmap(1, 1))
        using (var probeGraphics = Graphics.FromImage(probe))
        {
            textSize = probeGraphics.MeasureString(_text, font);
        }
        using var bitmap = new Bitmap((int)Math.Ceiling(textSize.Width), (int)Math.Ceiling(textSize.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphics.DrawString(_text, font, Brushes.White, 0, 0);
        }
        using var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        png.Position = 0;
        return SixLabors.ImageSharp.Image.Load<Rgba32>(png);
    }

    public void HandleMouseUp() => _isDragging = false;

    public void RecalculatePosition(Size oldSize, Size newSize)
    {
        // A zero old size would divide by zero, so the position is left as is.
        if (oldSize.Width == 0 || oldSize.Height == 0) return;
        
        // Keeps the watermark at the same relative spot. For example, x 100 of 400 becomes x 200
        // of 800.
        float relX = _position.X / oldSize.Width;
        float relY = _position.Y / oldSize.Height;

        _position = new PointF(newSize.Width * relX, newSize.Height * relY);
    }
}
