/*
 * A WPF window loads a JPG, PNG or BMP, lets the user edit it with grayscale, Otsu binarization,
 * small or quarter-turn rotations and a display zoom, and runs OCR through Tesseract or
 * Windows.Media.Ocr, appending the text to the Result box. currentImage is the shared working
 * image: every edit reads it and replaces it, and saving and OCR read it. bmp is a scratch Bitmap
 * rebuilt from it before each drawing or recognition. dScale affects only what DrawImage shows,
 * and grayscaleFlag gates binarization. An image must be opened first, since nearly every image
 * handler returns at once while currentImage is null.
 */
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Tesseract;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Rectangle = System.Drawing.Rectangle;
using Window = System.Windows.Window;

namespace NextImageOCR;
public partial class MainWindow : Window
{
    /// <summary>
    /// Display-only zoom factor (1, 0.5 or 0.25 from the Shrink handlers); saving and OCR use the
    /// unscaled currentImage.
    /// </summary>
    private float dScale = 1;
    private string FileName;
    /// <summary>
    /// Scratch bitmap that handlers regenerate from currentImage before use; changing it alone does
    /// not change the working image.
    /// </summary>
    private Bitmap bmp;
    /// <summary>
    /// Set by grayscale and cleared by opening a file; it is the only condition binarization checks
    /// before looking at the channel count.
    /// </summary>
    private bool grayscaleFlag;
    /// <summary>
    /// Working image shared by all edits; null until a file opens successfully.
    /// </summary>
    private Mat currentImage;

    public MainWindow()
    {
        // InitializeComponent must run before the settings are applied, because it creates RowTop,
        // DarkTheme and the other named elements used below.
        InitializeComponent();
            Width = Properties.Settings.Default.WindowWidth;
            Height = Properties.Settings.Default.WindowHeight;
            Top = Properties.Settings.Default.WindowTop;
            Left = Properties.Settings.Default.WindowLeft;

            // A stored value of zero or less keeps the row height from the markup; a positive
            // value restores the pixel height saved on closing.
            if (Properties.Settings.Default.GridSplitterPos > 0)
                RowTop.Height
                    = new GridLength(Properties.Settings.Default.GridSplitterPos, GridUnitType.Pixel);
            //ダークテーマ
            if (Properties.Settings.Default.DarkTheme)
        {
            // Both branches set the check box and apply the colours, so the menu state and the
            // appearance match the stored setting.
            DarkTheme.IsChecked = true;
            SetDarkTheme(true);
        }
        else
        {
            DarkTheme.IsChecked = false;
            SetDarkTheme(false);
        }
        }

    //ダークテーマをセットする
    private void SetDarkTheme(bool flag)
    {
        // True paints the menus, image area and result box #1E1E1E with light grey text; false
        // restores white with black text.
        if (flag)
        {
            Menu.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));
            Menu.Foreground = new SolidColorBrush(Colors.LightGray);
            FileMenu.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));
            FileMenu.Foreground = new SolidColorBrush(Colors.LightGray);
            EditMenu.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));
            EditMenu.Foreground = new SolidColorBrush(Colors.LightGray);
            DisplayMenu.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));
            DisplayMenu.Foreground = new SolidColorBrush(Colors.LightGray);
            HelpMenu.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));
            HelpMenu.Foreground = new SolidColorBrush(Colors.LightGray);

            ScrollViewer1.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));

            Result.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#1E1E1E"));
            Result.Foreground = new SolidColorBrush(Colors.LightGray);

        }
        else
        {

            Menu.Background = new SolidColorBrush(Colors.White);
            Menu.Foreground = new SolidColorBrush(Colors.Black);
            FileMenu.Background = new SolidColorBrush(Colors.White);
            FileMenu.Foreground = new SolidColorBrush(Colors.Black);
            EditMenu.Background = new SolidColorBrush(Colors.White);
            EditMenu.Foreground = new SolidColorBrush(Colors.Black);
            DisplayMenu.Background = new SolidColorBrush(Colors.White);
            DisplayMenu.Foreground = new SolidColorBrush(Colors.Black);
            HelpMenu.Background = new SolidColorBrush(Colors.White);
            HelpMenu.Foreground = new SolidColorBrush(Colors.Black);

            ScrollViewer1.Background = new SolidColorBrush(Colors.White);

            Result.Background = new SolidColorBrush(Colors.White);
            Result.Foreground = new SolidColorBrush(Colors.Black);

        }
    }

    private void FileOpen_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog();

        openFileDialog.DefaultExt = "jpg";
        // The filter offers one extension at a time; the extension check below still accepts only
        // these three.
        openFileDialog.Filter =
            "jpgファイル(*.jpg)|*.jpg|pngファイル(*.png))|*.png|bmpファイル(*.bmp)|*.bmp";

        // ShowDialog returns a nullable bool, so only an explicit true goes on.
        if (openFileDialog.ShowDialog() == true)
            if (openFileDialog.FileName != "")
            {
                // Lower-casing lets names such as SCAN.JPG pass the comparison.
                var extension = Path.GetExtension(openFileDialog.FileName).ToLower();
                if (extension == ".jpg" || extension == ".png" || extension == ".bmp")
                    try
                    {
                        FileName = openFileDialog.FileName;

                        // AnyDepth with AnyColor keeps the file's own depth and channel count, so
                        // a grey PNG loads with one channel.
                        var cvImage = Cv2.ImRead(openFileDialog.FileName, ImreadModes.AnyDepth | ImreadModes.AnyColor);

                        // The image goes through a Bitmap and back, so currentImage takes the
                        // layout that BitmapConverter produces.
                        bmp = cvImage.ToBitmap();
                        currentImage = bmp.ToMat();
                        // A new image has not been through grayscale, so binarization is blocked
                        // again until it is.
                        grayscaleFlag = false;
                        DrawImage(bmp);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "エラー");
                    }
            }
    }

    private void FileExit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void FileSave_Click(object sender, RoutedEventArgs e)
    {
        var saveFileDialog = new SaveFileDialog();

        saveFileDialog.FileName = "output.txt";
        saveFileDialog.DefaultExt = "txt";
        saveFileDialog.Filter = "txt(*.txt)|*.txt";
        // The negation applies to the nullable result before the comparison: true goes on to the
        // write, false returns.
        if (!saveFileDialog.ShowDialog() == true) return;

        var writer = new StreamWriter(saveFileDialog.FileName);
        // WriteLine adds a line break after the result text, and an existing file at the path is
        // overwritten.
        writer.WriteLine(Result.Text);
        writer.Close();

        MessageBox.Show("保存しました。", "認識結果の保存");
    }

    private void ImageFileSave_Click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        var saveFileDialog = new SaveFileDialog();

        saveFileDialog.FileName = "output.bmp";
        saveFileDialog.DefaultExt = "bmp";
        saveFileDialog.Filter = "bmp(*.bmp)|*.bmp";
        if (!saveFileDialog.ShowDialog() == true) return;
        // The working image is saved at full resolution whatever zoom is shown, always as BMP.
        BitmapConverter.ToBitmap(currentImage).Save(saveFileDialog.FileName, System.Drawing.Imaging.ImageFormat.Bmp);

        MessageBox.Show("保存しました。", "画像の保存");
    }

    private void grayscale_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        bmp = BitmapConverter.ToBitmap(currentImage);
        // The result is written back into currentImage as a single-channel Mat. Every later step
        // works on that one-channel image.
        // An image that already has one channel is grey and is left as it is.
        if (currentImage.Channels() != 1)
            Cv2.CvtColor(BitmapConverter.ToMat(bmp), currentImage, ColorConversionCodes.BGR2GRAY);

        // Rebuilt from the now grey Mat so the display shows the converted image.
        bmp = BitmapConverter.ToBitmap(currentImage);
        DrawImage(bmp);

        // Set even when the image already had one channel, because that image counts as grey.
        grayscaleFlag = true;
    }

    private void binarization_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        // The threshold works on a copy, and currentImage is replaced only on success.
        var src = currentImage.Clone();
        var dst = new Mat();
        var dstc = new Mat();

        // Binarization is only offered after grayscale. Otsu thresholding needs one channel, and
        // this flag is the only gate; opening an image resets it.
        if (!grayscaleFlag)
        {
            MessageBox.Show("グレースケール画像のみが二値化可能です。", "エラー");
            return;
        }

        // With more than one channel nothing is thresholded and the last bitmap is redrawn
        // unchanged.
        if (src.Channels() == 1)
        {
            // 大津の二値化
            Cv2.Threshold(src, dst, 0, 255, ThresholdTypes.Otsu);
            currentImage = dst.Clone();
            // Only the displayed copy is expanded to three channels; currentImage keeps the
            // single-channel result.
            Cv2.CvtColor(dst, dstc, ColorConversionCodes.GRAY2BGR);
            bmp = BitmapConverter.ToBitmap(dstc);
        }

        DrawImage(bmp);
    }

    private void RotationCorrectionLeft01_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        // The canvas keeps the source size, so a small turn crops the corners that rotate out and
        // leaves the uncovered area blank.
        using var canvas = new Bitmap(currentImage.Width, currentImage.Height);
        bmp = BitmapConverter.ToBitmap(currentImage);
        using var g = Graphics.FromImage(canvas);
        g.ResetTransform();
        // ResetTransform leaves the pivot at the top-left corner, and a negative angle turns
        // counterclockwise on screen; at one degree the top-right corner of a 1000-pixel-wide
        // image moves up about 17 pixels, out of the canvas.
        g.RotateTransform(-0.1f);
        g.DrawImage(bmp, new Rectangle(0, 0, currentImage.Width, currentImage.Height));


        // Each click rotates the already rotated image, so steps add up: ten clicks make one
        // degree.
        currentImage = BitmapConverter.ToMat(canvas);

        DrawImage(canvas);
    }

    private void RotationCorrectionRight01_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        using var canvas = new Bitmap(currentImage.Width, currentImage.Height);
        bmp = BitmapConverter.ToBitmap(currentImage);
        using var g = Graphics.FromImage(canvas);
        g.ResetTransform();
        // The positive angle turns clockwise about the top-left corner, mirroring the left
        // 0.1-degree step.
        g.RotateTransform(0.1f);
        g.DrawImage(bmp, new Rectangle(0, 0, currentImage.Width, currentImage.Height));


        currentImage = BitmapConverter.ToMat(canvas);

        DrawImage(canvas);
    }

    private void RotationCorrectionLeft10_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        using var canvas = new Bitmap(currentImage.Width, currentImage.Height);
        bmp = BitmapConverter.ToBitmap(currentImage);
        using var g = Graphics.FromImage(canvas);
        g.ResetTransform();
        // Same pivot and cropping as the 0.1-degree step, ten times the angle.
        g.RotateTransform(-1.0f);
        g.DrawImage(bmp, new Rectangle(0, 0, currentImage.Width, currentImage.Height));


        currentImage = BitmapConverter.ToMat(canvas);

        DrawImage(canvas);
    }

    private void RotationCorrectionRight10_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        using var canvas = new Bitmap(currentImage.Width, currentImage.Height);
        bmp = BitmapConverter.ToBitmap(currentImage);
        using var g = Graphics.FromImage(canvas);
        g.ResetTransform();
        // Clockwise one-degree step about the top-left corner, with the same cropping.
        g.RotateTransform(1.0f);
        g.DrawImage(bmp, new Rectangle(0, 0, currentImage.Width, currentImage.Height));


        currentImage = BitmapConverter.ToMat(canvas);

        DrawImage(canvas);
    }

    private void RotationCorrectionLeft90_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;

        // Width and height are swapped so the quarter-turned image fits without cropping.
        using var canvas = new Bitmap(currentImage.Height, currentImage.Width);
        bmp = BitmapConverter.ToBitmap(currentImage);
        using var g = Graphics.FromImage(canvas);
        // The rotation applies first and then the shift, mapping (x, y) to (y, canvasHeight − x);
        // for a 400×300 source the canvas is 300×400 and the source's top-left lands at the
        // bottom-left.
        g.TranslateTransform(0.0f, canvas.Height);
        g.RotateTransform(-90.0f);
        g.DrawImage(bmp, new Rectangle(0, 0, currentImage.Width, currentImage.Height));


        currentImage = BitmapConverter.ToMat(canvas);

        DrawImage(canvas);
    }

    private void RotationCorrectionRight90_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;


        using var canvas = new Bitmap(currentImage.Height, currentImage.Width);
        bmp = BitmapConverter.ToBitmap(currentImage);
        using var g = Graphics.FromImage(canvas);
        // The mapping is (x, y) to (canvasWidth − y, x), so the source's top-left lands at the
        // top-right corner.
        g.TranslateTransform(canvas.Width, 0.0f);
        g.RotateTransform(90.0f);
        g.DrawImage(bmp, new Rectangle(0, 0, currentImage.Width, currentImage.Height));


        currentImage = BitmapConverter.ToMat(canvas);
        DrawImage(canvas);
    }

    private async Task<OcrResult> Ocr(Bitmap bmp, string lang)
    {
        // Each failure stage shows its own message and returns null, so callers only need to check
        // for null.
        OcrEngine ocrEngine = null;
        try
        {
            // TryCreateFromLanguage returns null when no recognizer exists for the tag; the
            // callers pass "en" or "ja".
            ocrEngine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(lang));
            if (ocrEngine == null)
            {
                MessageBox.Show(
                    "OCRエンジンの初期化でエラーが発生しました。",
                    "OCRエラー");
                return null;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "OCRエンジンの初期化でエラーが発生しました。" + ex.Message,
                "OCRエラー");
            return null;
        }

        SoftwareBitmap softwareBitmap;
        try
        {
            softwareBitmap = await MainWindowHelpers.ConvertBitmapToSoftwareBitmap(bmp);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "ソフトウェアビットマップの取得でエラーが発生しました。" + ex.Message,
                "OCRエラー");
            return null;
        }

        try
        {
            // The result holds recognized lines; callers join their text with line breaks.
            return await ocrEngine.RecognizeAsync(softwareBitmap);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "OCRでエラーが発生しました。" + ex.Message,
                "OCRエラー");
            return null;
        }
    }

    public string TesseractOcrProcess(Bitmap img, string lang)
    {
        // The image goes through a file because Pix is loaded from a path; the fixed relative name
        // is overwritten on every call.
        const string tmpPath = "./temp.bmp";
        img.Save(tmpPath);

        try
        {
            // The engine is built for every call from the tessdata folder relative to the working
            // directory; lang picks the language data, here "eng" or "jpn".
            using var engine = new TesseractEngine(@"./tessdata", lang, EngineMode.Default);
            using var pix = Pix.LoadFromFile(tmpPath);
            using var page = engine.Process(pix);
            return page.GetText();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Tesseract OCR error: " + ex.Message);
            // A null result leaves the caller's text unchanged, since adding null to a string adds
            // nothing.
            return null;
        }
    }

    private async void ocrEnglish_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;
        bmp = BitmapConverter.ToBitmap(currentImage);


        // Tesseract runs synchronously on the UI thread, so the window does not respond until
        // recognition ends; the completion message shows even after an error.
        var result = TesseractOcrProcess(bmp, "eng");

        Result.Text += result;

        MessageBox.Show(
            "認識が完了しました。",
            "完了");
    }

    private async void MsOcrEnglish_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;
        bmp = BitmapConverter.ToBitmap(currentImage);

        var ocrResult = await Ocr(bmp, "en");
        if (ocrResult == null) return;
        // Recognized text is added after earlier results rather than replacing them, one line per
        // OCR line.
        foreach (var line in ocrResult.Lines) Result.Text += line.Text + "\n";
        MessageBox.Show(
            "認識が完了しました。",
            "完了");
    }

    private async void ocrJapanese_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;
        bmp = BitmapConverter.ToBitmap(currentImage);


        // Same synchronous Tesseract path as English, with the Japanese language data.
        var result = TesseractOcrProcess(bmp, "jpn");

        Result.Text += result;

        MessageBox.Show(
            "認識が完了しました。",
            "完了");
    }

    private async void MsOcrJapanese_click(object sender, RoutedEventArgs e)
    {
        if (currentImage == null) return;
        bmp = BitmapConverter.ToBitmap(currentImage);

        var ocrResult = await Ocr(bmp, "ja");
        if (ocrResult == null) return;
        // Japanese lines are added the same way as English ones.
        foreach (var line in ocrResult.Lines) Result.Text += line.Text + "\n";
        MessageBox.Show(
            "認識が完了しました。",
            "完了");
    }

    private async void Shrink100_Checked(object sender, RoutedEventArgs e)
    {
        // Clearing the other two entries makes the three zoom items act as a single choice.
        Shrink50.IsChecked = false;
        Shrink25.IsChecked = false;

        // With no image loaded the handler returns before dScale changes, so the scale stays as it
        // was.
        if (currentImage == null) return;
        dScale = 1.0f;

        bmp = BitmapConverter.ToBitmap(currentImage);

        DrawImage(bmp);
    }

    private async void Shrink100_Unchecked(object sender, RoutedEventArgs e)
    {
    }

    private async void Shrink50_Checked(object sender, RoutedEventArgs e)
    {
        Shrink100.IsChecked = false;
        Shrink25.IsChecked = false;

        if (currentImage == null) return;
        // Half-size display: a 1000×800 image is drawn at 500×400.
        dScale = 0.5f;

        bmp = BitmapConverter.ToBitmap(currentImage);

        DrawImage(bmp);
    }

    private async void Shrink50_Unchecked(object sender, RoutedEventArgs e)
    {
    }

    private async void Shrink25_Checked(object sender, RoutedEventArgs e)
    {
        Shrink100.IsChecked = false;
        Shrink50.IsChecked = false;

        if (currentImage == null) return;
        // Quarter-size display: a 1000×800 image is drawn at 250×200.
        dScale = 0.25f;

        bmp = BitmapConverter.ToBitmap(currentImage);

        DrawImage(bmp);
    }

    private async void Shrink25_Unchecked(object sender, RoutedEventArgs e)
    {
    }

    private async void DarkTheme_Checked(object sender, RoutedEventArgs e)
    {
        // The setting changes in memory only; it is written to disk by Save when the window
        // closes.
        Properties.Settings.Default.DarkTheme = true;
        SetDarkTheme(true);
    }

    private async void DarkTheme_Unchecked(object sender, RoutedEventArgs e)
    {
        // As with checking, the change is saved only on closing.
        Properties.Settings.Default.DarkTheme = false;
        SetDarkTheme(false);
    }

    private async void Help_click(object sender, RoutedEventArgs e)
    {
        // Setting Owner keeps the modal About window tied to this window.
        var aboutWindow = new AboutWindow
        {
            Owner = this
        };

        aboutWindow.ShowDialog();
    }

    /// <summary>
    /// Frees the GDI bitmap handle that DrawImage gets from GetHbitmap.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    private void DrawImage(Bitmap bmp)
    {
        // Sizes are truncated to whole pixels: a 333-pixel width at 0.5 gives 166.5, drawn as 166.
        using var canvas = new Bitmap((int)(bmp.Width * dScale), (int)(bmp.Height * dScale));
        using var g = Graphics.FromImage(canvas);
        g.DrawImage(bmp, 0, 0, (int)(bmp.Width * dScale), (int)(bmp.Height * dScale));

        // GetHbitmap creates a GDI bitmap handle, which WPF copies into an image source; the handle
        // is then deleted.
        var hBitmap = canvas.GetHbitmap();

        // The empty rectangle takes the whole bitmap as the image source.
        var imageSource = Imaging.CreateBitmapSourceFromHBitmap(
            hBitmap,
            IntPtr.Zero,
            Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
        DeleteObject(hBitmap);

        // Only the display changes; currentImage and bmp keep their full size.
        Image.Source = imageSource;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        Properties.Settings.Default.WindowTop = (int)Top;
        Properties.Settings.Default.WindowLeft = (int)Left;
        Properties.Settings.Default.WindowWidth = (int)Width;
        Properties.Settings.Default.WindowHeight = (int)Height;
        // ActualHeight records where the splitter sits, which the constructor restores when it is
        // positive.
        Properties.Settings.Default.GridSplitterPos = (int)RowTop.ActualHeight;

        Properties.Settings.Default.DarkTheme = DarkTheme.IsChecked;

        // The geometry, splitter position and theme are all written to disk here.
        Properties.Settings.Default.Save();
    }

    private void TextAreaClear_click(object sender, RoutedEventArgs e)
    {
        // Results from earlier OCR runs remain until this clears them.
        Result.Text = "";
    }
}
