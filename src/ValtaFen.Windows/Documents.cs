/*
 * Converts images and text files into the forms passed on. Encode re-encodes any bitmap as PNG
 * inside an ImageContext with base64 data, a UTC timestamp and a new id, and ReadImage decodes a
 * file and hands it to Encode. Preview turns that base64 back into a frozen thumbnail of a given
 * width. ReadText chooses a reader by file extension, bounds the text to max through Wire.Bound,
 * and reports read failures and empty results as a UserError.
 */
using System.Text;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using ValtaFen.Core;

namespace ValtaFen.Windows;

static class Documents
{
    public static ImageContext Encode(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return new(Convert.ToBase64String(stream.ToArray()), DateTimeOffset.UtcNow, Guid.NewGuid());
    }

    public static ImageContext ReadImage(string path)
    {
        BitmapFrame image;
        try
        {
            using var stream = File.OpenRead(path);
            // OnLoad decodes the whole image while the stream is open, so the frame stays usable
            // after the using block closes the file.
            image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        catch (Exception)
        {
            throw new UserError($"{Path.GetFileName(path)} could not be read as an image.");
        }
        return Encode(image);
    }

    public static BitmapImage Preview(ImageContext image, int width)
    {
        using var stream = new MemoryStream(Convert.FromBase64String(image.Png));
        var preview = new BitmapImage();
        preview.BeginInit();
        // OnLoad reads the stream during EndInit, so disposing the memory stream afterwards is
        // harmless. DecodePixelWidth decodes straight to the given width, with the height scaled
        // in proportion.
        preview.CacheOption = BitmapCacheOption.OnLoad;
        preview.DecodePixelWidth = width;
        preview.StreamSource = stream;
        preview.EndInit();
        preview.Freeze();
        return preview;
    }

    public static string ReadText(string path, int max)
    {
        var name = Path.GetFileName(path);
        string text;
        try
        {
            text = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".pdf" => Pdf(path, max),
                ".txt" or ".md" or ".csv" or ".log" => Plain(path, max),
                _ => throw new UserError("Choose a PDF, TXT, MD, CSV or LOG file.")
            };
        }
        catch (Exception error) when (error is not UserError)
        {
            throw new UserError($"{name} could not be read.");
        }
        // Trimmed before the emptiness check, so a file of only whitespace counts as having no
        // readable text.
        text = Wire.Bound(text.Trim(), max);
        if (text.Length == 0)
        {
            throw new UserError($"{name} contains no readable text.");
        }
        return text;
    }

    private static string Plain(string path, int max)
    {
        using var reader = new StreamReader(path, Encoding.UTF8, true);
        // Reads at most max characters, so a large text file is never loaded whole; the true flag
        // lets a byte-order mark override UTF-8.
        var buffer = new char[max];
        return new(buffer, 0, reader.ReadBlock(buffer, 0, max));
    }

    private static string Pdf(string path, int max)
    {
        using var document = PdfDocument.Open(path);
        var text = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            // The length is checked before each page, so the text can exceed max by up to one
            // page; ReadText bounds it afterwards.
            if (text.Length >= max) break;
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
        }
        return text.ToString();
    }
}
