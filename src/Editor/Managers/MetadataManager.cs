using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BetterPictureAddon.Editor.Managers
{
    public class MetadataManager
    {
        private readonly TextBox _authorTextBox;
        private readonly TextBox _copyrightTextBox;
        private readonly TextBox _descriptionTextBox;

        public MetadataManager(TextBox author, TextBox copyright, TextBox description)
        {
            _authorTextBox = author; _copyrightTextBox = copyright; _descriptionTextBox = description;
        }

        public void ClearMetadata()
        {
            _authorTextBox.Text = ""; _copyrightTextBox.Text = ""; _descriptionTextBox.Text = "";
        }

        public void LoadExifData(SixLabors.ImageSharp.Image image)
        {
            var exif = image.Metadata.ExifProfile;
            if (exif != null)
            {
                // Tags missing from the profile leave the box's current text in place, so calling
                // ClearMetadata first gives a clean start.
                if (exif.GetValue(ExifTag.Artist) is { } artist) _authorTextBox.Text = artist.Value;
                if (exif.GetValue(ExifTag.Copyright) is { } copyright) _copyrightTextBox.Text = copyright.Value;
                if (exif.GetValue(ExifTag.ImageDescription) is { } description) _descriptionTextBox.Text = description.Value;
            }
            if (string.IsNullOrEmpty(_copyrightTextBox.Text)) _copyrightTextBox.Text = $"© {DateTime.Now.Year}";
        }

        public void SetExifData(SixLabors.ImageSharp.Image image)
        {
            // Reusing the image's existing profile keeps its other EXIF tags; a new profile is
            // created only when none exists, and it is attached at the end.
            var exif = image.Metadata.ExifProfile ?? new ExifProfile();
            SetValue(exif, ExifTag.Artist, _authorTextBox.Text);
            SetValue(exif, ExifTag.Copyright, _copyrightTextBox.Text);
            SetValue(exif, ExifTag.ImageDescription, _descriptionTextBox.Text);
            // The Software tag is written on every call, whatever the boxes hold.
            SetValue(exif, ExifTag.Software, "BetterPicture Addon");
            image.Metadata.ExifProfile = exif;
        }

        private void SetValue(ExifProfile profile, ExifTag<string> tag, string value)
        {
            // Empty text writes nothing, so clearing a box leaves any tag value already in the
            // profile unchanged.
            if (!string.IsNullOrEmpty(value)) profile.SetValue(tag, value);
        }
    }

    public class PointFJsonConverter : JsonConverter<PointF>
    {
        public override PointF Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Accepts only a JSON object. Property names match X and Y case-insensitively, other
            // properties with a single-token value are skipped, and a missing coordinate stays 0.
            if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException();
            float x = 0, y = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject) return new PointF(x, y);
                if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
                string? propertyName = reader.GetString();
                reader.Read();
                if (propertyName?.Equals("X", StringComparison.OrdinalIgnoreCase) == true) x = reader.GetSingle();
                else if (propertyName?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true) y = reader.GetSingle();
            }
            // Reached only when the input ends before the closing brace.
            throw new JsonException();
        }
        public override void Write(Utf8JsonWriter writer, PointF value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("X", value.X);
            writer.WriteNumber("Y", value.Y);
            writer.WriteEndObject();
        }
    }
}
