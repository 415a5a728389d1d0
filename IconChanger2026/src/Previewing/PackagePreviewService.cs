/*
 * Reads a zipped icon package or a list of icons currently in use and turns it into a
 * PreviewDocument of decoded, grouped icons. Rendering turns that document into one or more page
 * bitmaps, and saving writes those pages as PNG files, so callers run Read or FromCurrentState,
 * then Render, then Save. A package is accepted only after its entry count, unique entry names and
 * HMAC-SHA256 signature over profile.json check out. Its icons must also match their SHA-256
 * checksums. Rendering works in two passes: it first plans blocks per page, then draws each plan
 * at a fixed 1920-pixel width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconChanger2026.Previewing
{
    internal static class PackagePreviewService
    {
        /// <summary>
        /// Caps the Assignments array length. The entry-count check in Read allows 256 entries
        /// beyond this for profile.json, signature.bin and any other files.
        /// </summary>
        private const int MaxAssignments = 20000;
        /// <summary>
        /// Per-icon limit of 64 MiB. ReadBytes checks it against both the declared size and the
        /// actually decompressed size.
        /// </summary>
        private const long MaxEntryBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Any structural, signature, edition, path or checksum failure aborts the whole package
        /// with an exception. Only icons that fail grouping or decoding are counted as skipped.
        /// maximumEditionRank is the highest EditionRank the caller may preview.
        /// </summary>
        public static PreviewDocument Read(string packagePath, int maximumEditionRank)
        {
            using ZipArchive archive = ZipFile.OpenRead(packagePath);
            if (archive.Entries.Count > MaxAssignments + 256)
            {
                throw new InvalidDataException("Too many package entries / Zu viele Paketdateien.");
            }
            // Names are grouped case-insensitively, so "icons/A.ico" and "icons/a.ico" together
            // also count as duplicates. This leaves each name in the package tied to a single
            // entry.
            if (archive.Entries.GroupBy(x => x.FullName, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            {
                throw new InvalidDataException("Duplicate package entries / Doppelte Paketdateien.");
            }

            ZipArchiveEntry profileEntry = archive.GetEntry("profile.json") ?? throw new InvalidDataException("profile.json is missing / fehlt.");
            ZipArchiveEntry? signatureEntry = archive.GetEntry("signature.bin");
            if (signatureEntry == null)
            {
                throw new InvalidDataException("signature.bin is missing / fehlt.");
            }

            // profile.json is read with a 4 MiB cap and signature.bin with a 64-byte cap. The
            // signature must then be exactly 32 bytes, the size of an HMAC-SHA256 value.
            byte[] profileBytes = ReadBytes(profileEntry, 4 * 1024 * 1024);
            byte[] signature = ReadBytes(signatureEntry, 64);
            using HMACSHA256 hmac = new HMACSHA256(PackageKey);
            // FixedTimeEquals compares every byte rather than stopping at the first difference.
            // The JSON below is parsed only after this comparison succeeds.
            if (signature.Length != 32 || !CryptographicOperations.FixedTimeEquals(signature, hmac.ComputeHash(profileBytes)))
            {
                throw new InvalidDataException("Invalid package signature / Ungültige Paketsignatur.");
            }

            using JsonDocument document = JsonDocument.Parse(profileBytes);
            JsonElement root = document.RootElement;
            // Text finds the property name case-insensitively, but the product value itself must
            // match exactly, including case.
            if (!Text(root, "Product").Equals("IconChanger2026", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unsupported package / Nicht unterstütztes Paket.");
            }
            int format = Number(root, "FormatVersion");
            // Only formats 2 and 3 are read. Format 3 additionally lets the Assignments array be
            // empty when wallpapers or a cursor scheme are present.
            if (format is not 2 and not 3)
            {
                throw new InvalidDataException("Unsupported package format / Nicht unterstütztes Paketformat.");
            }
            string edition = Text(root, "Edition");
            int packageRank = Number(root, "EditionRank");
            // EditionRank throws for unknown editions. The stated rank must equal the rank of the
            // named edition and must not exceed the caller's limit. Example: "Ultra" with rank 3
            // passes when maximumEditionRank is 3 or more and fails at 2.
            if (packageRank != EditionRank(edition) || packageRank > maximumEditionRank)
            {
                throw new InvalidDataException("This edition cannot preview this package / Diese Edition darf dieses Paket nicht anzeigen.");
            }

            string name = Text(root, "Name");
            string description = OptionalText(root, "Description");
            // An unparsable timestamp falls back to the current UTC time instead of failing. Times
            // without an offset are taken as UTC, and times with an offset are converted to UTC.
            DateTime created = DateTime.TryParse(Text(root, "CreatedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed) ? parsed : DateTime.UtcNow;
            JsonElement assignments = Property(root, "Assignments");
            // TryGetProperty matches names case-sensitively, unlike the Property helper used for
            // the other fields. Both checks apply only when the format is 3 or higher.
            bool supportedCursorOrWallpaperPackage = format >= 3
                && ((root.TryGetProperty("Wallpapers", out JsonElement wallpapers) && wallpapers.ValueKind == JsonValueKind.Array && wallpapers.GetArrayLength() > 0)
                    || (root.TryGetProperty("CursorScheme", out JsonElement cursorScheme) && cursorScheme.ValueKind == JsonValueKind.Object));
            // The count must lie between 0 and 20000, and 0 is allowed only for the format-3
            // wallpaper or cursor case computed above.
            if (assignments.ValueKind != JsonValueKind.Array || assignments.GetArrayLength() > MaxAssignments || (assignments.GetArrayLength() == 0 && !supportedCursorOrWallpaperPackage))
            {
                throw new InvalidDataException("Invalid assignment count / Ungültige Anzahl von Zuordnungen.");
            }

            List<PreviewEntry> entries = new List<PreviewEntry>();
            int skipped = 0;
            foreach (JsonElement assignment in assignments.EnumerateArray())
            {
                string id = Text(assignment, "Id");
                string kind = Text(assignment, "Kind");
                string itemName = Text(assignment, "Name");
                // The path is normalized to forward slashes and rejected before any archive lookup
                // happens.
                string iconPath = SafeIconPath(Text(assignment, "IconFile"));
                string expectedHash = Text(assignment, "Sha256");
                ZipArchiveEntry? iconEntry = archive.GetEntry(iconPath);
                if (iconEntry == null)
                {
                    throw new InvalidDataException("Missing icon / Fehlendes Icon: " + iconPath);
                }
                byte[] iconBytes = ReadBytes(iconEntry, MaxEntryBytes);
                // Convert.ToHexString yields uppercase hex, so the comparison ignores case and a
                // lowercase checksum in the profile still matches.
                if (!Convert.ToHexString(SHA256.HashData(iconBytes)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Icon checksum failed / Icon-Prüfsumme fehlerhaft: " + iconPath);
                }
                // Only grouping and decoding run inside this try. A missing icon file or a
                // checksum mismatch above still aborts the whole package.
                try
                {
                    PreviewGroup group = GroupOf(id, kind);
                    int size = Style(group).IconSize;
                    BitmapSource image = Decode(iconBytes, size);
                    // Package entries are always marked as assigned, which DrawRow shows with the
                    // edition accent badge.
                    entries.Add(new PreviewEntry(id, kind, string.IsNullOrWhiteSpace(itemName) ? id : itemName, group, image, true));
                }
                catch
                {
                    skipped++;
                }
            }
            if (entries.Count == 0)
            {
                throw new InvalidDataException("No displayable icons / Keine darstellbaren Icons.");
            }
            // The version comes from the file name, not the profile. It needs at least two numeric
            // parts followed by '-' or '.'. Example: "Theme-v1.2.3.zip" gives "1.2.3", while
            // "Theme-v2.zip" has no match and falls back to "-".
            string version = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(packagePath), @"-v(?<v>\d+(?:\.\d+){1,3})(?:-|\.)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["v"].Value;
            if (string.IsNullOrWhiteSpace(version))
            {
                version = "-";
            }
            // The last argument is false here, whereas FromCurrentState passes true.
            return new PreviewDocument(packagePath, name, description, edition, version, created, entries, skipped, false);
        }

        /// <summary>
        /// Items are deduplicated by Id, ignoring case, and the first occurrence is kept. Items
        /// with no icon, or whose conversion throws, are counted as skipped. The english flag
        /// selects the language of the title and the error text.
        /// </summary>
        public static PreviewDocument FromCurrentState(string edition, string version, IEnumerable<CurrentIconPreviewItem> source, bool english)
        {
            List<PreviewEntry> entries = new List<PreviewEntry>();
            int skipped = 0;
            // Example: items with Ids "Foo" and "foo" produce a single entry, taken from whichever
            // comes first in source.
            foreach (CurrentIconPreviewItem item in source.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(x => x.First()))
            {
                try
                {
                    if (item.Icon == null)
                    {
                        skipped++;
                        continue;
                    }
                    PreviewGroup group = GroupOf(item.Id, item.Kind);
                    // ToBitmap returns a frozen bitmap, so the page rendering can read it without
                    // touching the caller's instance.
                    BitmapSource image = ToBitmap(item.Icon, Style(group).IconSize);
                    entries.Add(new PreviewEntry(item.Id, item.Kind, string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name, group, image, item.IsAssigned));
                }
                catch
                {
                    skipped++;
                }
            }
            if (entries.Count == 0)
            {
                throw new InvalidDataException(english ? "No currently used icons could be displayed." : "Es konnten keine aktuell verwendeten Icons dargestellt werden.");
            }
            // There is no package path, so an empty path is stored and the title is a fixed
            // localized text.
            return new PreviewDocument(string.Empty, english ? "Currently used icons" : "Aktuell verwendete Icons", string.Empty, edition, string.IsNullOrWhiteSpace(version) ? "-" : version, DateTime.UtcNow, entries, skipped, true);
        }

        /// <summary>
        /// The first pass packs group headers and icon rows into PagePlans up to a height of 4096
        /// pixels. The second pass draws each plan into its own frozen RenderTargetBitmap.
        /// </summary>
        public static IReadOnlyList<PreviewPage> Render(PreviewDocument document, bool english)
        {
            const int pageWidth = 1920;
            const int pageHeight = 1080;
            const int usableWidth = 1740;
            const int headerHeight = 220;
            const int footerHeight = 100;
            const int maximumRenderableHeight = 4096;
            // This fixed order decides where each group appears on the pages. Groups with no
            // entries are skipped.
            PreviewGroup[] groups = new[] { PreviewGroup.System, PreviewGroup.Folders, PreviewGroup.Apps, PreviewGroup.FileTypes };
            List<PagePlan> plans = new List<PagePlan>
            {
                new PagePlan()
            };
            foreach (PreviewGroup group in groups)
            {
                // Within a group, tiles are sorted by display name using the current culture and
                // ignoring case.
                List<PreviewEntry> items = document.Entries.Where(x => x.Group == group).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (items.Count == 0)
                {
                    continue;
                }
                var style = Style(group);
                // The column count depends on the group's tile width. Example: System tiles of 190
                // give 1740/190 = 9 columns, and FileTypes tiles of 112 give 15.
                int columns = Math.Max(1, usableWidth / style.TileWidth);
                List<IReadOnlyList<PreviewEntry>> rows = items.Chunk(columns).Select(x => (IReadOnlyList<PreviewEntry>)x).ToList();
                bool continued = false;
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    PagePlan plan = plans[plans.Count - 1];
                    // A 64-pixel group header goes at the start of each group and again at the top
                    // of any new page the group spills onto.
                    int groupHeaderHeight = rowIndex == 0 || plan.Blocks.Count == 0 ? 64 : 0;
                    // A break happens only when the page already holds blocks, so even an
                    // oversized row is placed somewhere. Example: System rows of 130 fit 28 per
                    // page, because 220+64+27·130+130+100 = 4024 ≤ 4096, while a 29th row would
                    // reach 4154.
                    if (headerHeight + plan.ContentHeight + groupHeaderHeight + style.Height + footerHeight > maximumRenderableHeight && plan.Blocks.Count > 0)
                    {
                        plans.Add(plan = new PagePlan());
                        // The "continued" label is used only when a break falls in the middle of a
                        // group. A group that starts on a new page gets a plain header.
                        continued = rowIndex > 0;
                    }
                    if (rowIndex == 0 || plan.Blocks.Count == 0)
                    {
                        plan.Blocks.Add(new HeaderPlan(group, continued, 64));
                        plan.ContentHeight += 64;
                    }
                    plan.Blocks.Add(new RowPlan(group, rows[rowIndex], style.IconSize, style.TileWidth, style.Height));
                    plan.ContentHeight += style.Height;
                }
            }

            List<PreviewPage> pages = new List<PreviewPage>();
            for (int pageIndex = 0; pageIndex < plans.Count; pageIndex++)
            {
                PagePlan plan = plans[pageIndex];
                // The page height is clamped between 1080 and 4096. Example: content of 500 gives
                // 220+500+100 = 820, which is raised to 1080.
                int actualHeight = Math.Max(pageHeight, Math.Min(maximumRenderableHeight, headerHeight + plan.ContentHeight + footerHeight));
                DrawingVisual visual = new DrawingVisual();
                RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
                using (DrawingContext dc = visual.RenderOpen())
                {
                    DrawBackground(dc, pageWidth, actualHeight, Accent(document.Edition));
                    DrawHeader(dc, document, english, pageWidth, pageIndex + 1, plans.Count);
                    // Blocks are drawn in plan order, and y advances by the same heights that
                    // ContentHeight summed during planning, so the drawing matches the layout.
                    int y = headerHeight;
                    foreach (object block in plan.Blocks)
                    {
                        if (block is HeaderPlan header)
                        {
                            // A left margin of 90 equals (1920−1740)/2, which centers the usable
                            // width on the page.
                            DrawGroupHeader(dc, header.Group, header.Continued, english, 90, y, usableWidth, Accent(document.Edition));
                            y += header.Height;
                        }
                        else if (block is RowPlan row)
                        {
                            DrawRow(dc, row, 90, y, usableWidth, Accent(document.Edition));
                            y += row.Height;
                        }
                    }
                    DrawFooter(dc, document, english, pageWidth, actualHeight);
                }
                // At 96 DPI, one device-independent unit equals one pixel, so the bitmap is
                // exactly pageWidth by actualHeight pixels.
                var rendered = new RenderTargetBitmap(pageWidth, actualHeight, 96, 96, PixelFormats.Pbgra32);
                rendered.Render(visual);
                rendered.Freeze();
                pages.Add(new PreviewPage(rendered, pageIndex + 1, plans.Count));
            }
            return pages;
        }

        /// <summary>
        /// A single page is written to the selected name. Multiple pages get a two-digit suffix,
        /// for example "out-01.png" and "out-02.png". Every file is PNG-encoded whatever the
        /// extension, and File.Create overwrites existing files.
        /// </summary>
        public static IReadOnlyList<string> Save(IReadOnlyList<PreviewPage> pages, string selectedPath)
        {
            // A bare file name yields an empty folder, so Path.Combine produces a path relative to
            // the current directory.
            string folder = Path.GetDirectoryName(selectedPath) ?? Environment.CurrentDirectory;
            string extension = Path.GetExtension(selectedPath);
            string stem = Path.GetFileNameWithoutExtension(selectedPath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".png";
            }
            List<string> saved = new List<string>();
            foreach (PreviewPage page in pages)
            {
                string path = pages.Count == 1 ? Path.Combine(folder, stem + extension) : Path.Combine(folder, $"{stem}-{page.Number:D2}{extension}");
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(page.Image));
                using FileStream output = File.Create(path);
                encoder.Save(output);
                saved.Add(path);
            }
            return saved;
        }

        private static void DrawBackground(DrawingContext dc, int width, int height, System.Windows.Media.Color accent)
        {
            dc.DrawRectangle(new LinearGradientBrush(System.Windows.Media.Color.FromRgb(10, 14, 22), System.Windows.Media.Color.FromRgb(24, 31, 45), 90), null, new System.Windows.Rect(0, 0, width, height));
            // A translucent glow in the edition accent colour, centered near the bottom-left, is
            // laid over the dark vertical gradient.
            RadialGradientBrush glow = new RadialGradientBrush(System.Windows.Media.Color.FromArgb(95, accent.R, accent.G, accent.B), System.Windows.Media.Colors.Transparent)
            {
                RadiusX = 0.75,
                RadiusY = 0.55,
                Center = new System.Windows.Point(0.15, 0.9),
                GradientOrigin = new System.Windows.Point(0.15, 0.9)
            };
            dc.DrawRectangle(glow, null, new System.Windows.Rect(0, 0, width, height));
        }

        private static void DrawHeader(DrawingContext dc, PreviewDocument document, bool english, int width, int page, int pages)
        {
            System.Windows.Media.Color accent = Accent(document.Edition);
            dc.DrawRoundedRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255)), new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, accent.R, accent.G, accent.B)), 2), new System.Windows.Rect(70, 42, width - 140, 135), 18, 18);
            DrawText(dc, document.Name, 42, FontWeights.Bold, System.Windows.Media.Brushes.White, 96, 58, width - 192, 58, TextAlignment.Left);
            if (!string.IsNullOrWhiteSpace(document.Description))
            {
                DrawText(dc, document.Description, 20, FontWeights.Normal, new SolidColorBrush(System.Windows.Media.Color.FromRgb(195, 205, 220)), 99, 119, width - 198, 42, TextAlignment.Left);
            }
        }

        private static void DrawGroupHeader(DrawingContext dc, PreviewGroup group, bool continued, bool english, int x, int y, int width, System.Windows.Media.Color accent)
        {
            string title = GroupName(group, english) + (continued ? (english ? " · continued" : " · Fortsetzung") : string.Empty);
            var style = Style(group);
            // The title is kept 180 pixels narrower than the full width, leaving room for the
            // right-aligned size label.
            DrawText(dc, title, 25, FontWeights.Bold, System.Windows.Media.Brushes.White, x, y + 12, width - 180, 38, TextAlignment.Left);
            // The size label shows the group's icon size in pixels, for example "64 × 64" for
            // system icons.
            DrawText(dc, style.IconSize + " × " + style.IconSize, 16, FontWeights.SemiBold, new SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 188, 205)), x + width - 160, y + 17, 160, 28, TextAlignment.Right);
            dc.DrawRectangle(new SolidColorBrush(accent), null, new System.Windows.Rect(x, y + 53, width, 3));
        }

        private static void DrawRow(DrawingContext dc, RowPlan row, int x, int y, int usableWidth, System.Windows.Media.Color accent)
        {
            // This repeats Render's column calculation so the row is centered on the same grid
            // used for planning. Example: System uses 9·190 = 1710, so startX = x + 15.
            int columns = Math.Max(1, usableWidth / row.TileWidth);
            int startX = x + Math.Max(0, (usableWidth - (columns * row.TileWidth)) / 2);
            for (int i = 0; i < row.Entries.Count; i++)
            {
                PreviewEntry entry = row.Entries[i];
                int tileX = startX + (i * row.TileWidth);
                System.Windows.Rect tile = new System.Windows.Rect(tileX + 5, y + 7, row.TileWidth - 10, row.Height - 14);
                dc.DrawRoundedRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 25, 32, 45)), new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(55, accent.R, accent.G, accent.B)), 1), tile, 12, 12);
                // An orange badge marks entries that are not assigned. Assigned entries use the
                // accent colour.
                System.Windows.Media.Color badgeColor = entry.IsAssigned ? accent : System.Windows.Media.Color.FromRgb(244, 165, 54);
                dc.DrawEllipse(new SolidColorBrush(badgeColor), new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 255, 255, 255)), 1), new System.Windows.Point(tile.Right - 13, tile.Top + 13), 5, 5);
                // The icon is drawn at the group's IconSize, centered horizontally in the tile,
                // whatever the decoded bitmap's pixel size.
                System.Windows.Rect iconRect = new System.Windows.Rect(tileX + ((row.TileWidth - row.IconSize) / 2.0), y + 19, row.IconSize, row.IconSize);
                dc.DrawImage(entry.Icon, iconRect);
                // The label fills the tile height left below the icon, is centered, and is cut
                // with an ellipsis when it overflows.
                DrawText(dc, entry.Name, row.Group == PreviewGroup.System ? 12 : 13, FontWeights.SemiBold, new SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 231, 240)), tileX + 10, y + 27 + row.IconSize, row.TileWidth - 20, row.Height - row.IconSize - 34, TextAlignment.Center);
            }
        }

        private static void DrawFooter(DrawingContext dc, PreviewDocument document, bool english, int width, int height)
        {
            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(55, 255, 255, 255)), null, new System.Windows.Rect(70, height - 67, width - 140, 1));
            string text = (english ? "Generated with IconChanger 2026" : "Generiert mit IconChanger 2026") + " · https://vendor.example";
            DrawText(dc, text, 14, FontWeights.Normal, new SolidColorBrush(System.Windows.Media.Color.FromRgb(155, 168, 187)), 75, height - 48, width - 150, 24, TextAlignment.Center);
        }

        private static void DrawText(DrawingContext dc, string text, double size, FontWeight weight, System.Windows.Media.Brush brush, double x, double y, double width, double height, TextAlignment alignment)
        {
            FormattedText formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1.0)
            {
                // The width and height are kept at least 1 whatever the caller computed, and text
                // beyond the box ends in an ellipsis.
                MaxTextWidth = Math.Max(1, width),
                MaxTextHeight = Math.Max(1, height),
                TextAlignment = alignment,
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(formatted, new System.Windows.Point(x, y));
        }

        private static BitmapSource Decode(byte[] bytes, int desiredSize)
        {
            using MemoryStream stream = new MemoryStream(bytes, false);
            // OnLoad copies the pixels during decoding, so the frame stays usable after the stream
            // is disposed.
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // The frame closest to the desired size wins, measured by the summed distance of width
            // and height, and ties go to the wider frame. Example: with frames of 32 and 64 pixels
            // and a desired size of 48, both are 32 away, so the 64-pixel frame is chosen.
            BitmapFrame best = decoder.Frames
                .OrderBy(x => Math.Abs(x.PixelWidth - desiredSize) + Math.Abs(x.PixelHeight - desiredSize))
                .ThenByDescending(x => x.PixelWidth)
                .First();
            // Frames above 100 million pixels are rejected. Read catches this exception and counts
            // the icon as skipped.
            if ((long)best.PixelWidth * best.PixelHeight > 100000000)
            {
                throw new InvalidDataException("Image dimensions are too large.");
            }
            best.Freeze();
            return best;
        }

        private static BitmapSource ToBitmap(System.Windows.Media.ImageSource source, int desiredSize)
        {
            if (source is BitmapSource bitmap)
            {
                // Unfrozen bitmaps are cloned before freezing so the caller's own instance stays
                // modifiable.
                if (bitmap.CanFreeze && !bitmap.IsFrozen)
                {
                    bitmap = bitmap.CloneCurrentValue();
                }
                if (bitmap.CanFreeze)
                {
                    bitmap.Freeze();
                }
                return bitmap;
            }
            // Non-bitmap sources are rasterized at no less than desiredSize on each side. Example:
            // a 100×50 drawing with desired size 64 renders at 100×64, stretched to fill.
            int width = Math.Max(desiredSize, (int)Math.Ceiling(source.Width));
            int height = Math.Max(desiredSize, (int)Math.Ceiling(source.Height));
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(source, new System.Windows.Rect(0, 0, width, height));
            }
            RenderTargetBitmap rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            rendered.Freeze();
            return rendered;
        }

        /// <summary>
        /// The checks run in order, so file types win over folders, folders over apps, and anything
        /// unmatched falls into System. Example: kind "DesktopDock" is an app because it contains
        /// "Dock", while an id starting with "filetype:" is a file type whatever its kind.
        /// </summary>
        private static PreviewGroup GroupOf(string id, string kind)
        {
            if (kind.Equals("FileType", StringComparison.OrdinalIgnoreCase) || id.StartsWith("filetype:", StringComparison.OrdinalIgnoreCase))
            {
                return PreviewGroup.FileTypes;
            }
            if (kind.Contains("Folder", StringComparison.OrdinalIgnoreCase) || kind.Equals("Library", StringComparison.OrdinalIgnoreCase) || id.StartsWith("folder:", StringComparison.OrdinalIgnoreCase))
            {
                return PreviewGroup.Folders;
            }
            if (new[] { "Shortcut", "TaskbarShortcut", "InstalledApp", "App", "Nexus", "Start11", "QuickStartDock", "FlickDock" }.Any(candidate => kind.Equals(candidate, StringComparison.OrdinalIgnoreCase)) || kind.Contains("Dock", StringComparison.OrdinalIgnoreCase))
            {
                return PreviewGroup.Apps;
            }
            return PreviewGroup.System;
        }

        /// <summary>
        /// Returns the icon pixel size, the tile width and the row height. FileTypes and any other
        /// unlisted group take the last entry.
        /// </summary>
        private static (int IconSize, int TileWidth, int Height) Style(PreviewGroup group)
        {
            return group switch
            {
                PreviewGroup.System => (64, 190, 130),
                PreviewGroup.Folders => (48, 160, 112),
                PreviewGroup.Apps => (40, 145, 102),
                _ => (32, 112, 88)
            };
        }

        /// <summary>
        /// Two edition names share rank 5. An unknown edition throws, which makes Read reject the
        /// package.
        /// </summary>
        private static int EditionRank(string edition) => edition switch
        {
            "Light" => 1,
            "Pro" => 2,
            "Ultra" => 3,
            "Hyper" => 4,
            "InternalBeta" => 5,
            "IconChanger2026" => 5,
            _ => throw new InvalidDataException("Unknown edition / Unbekannte Edition.")
        };

        /// <summary>
        /// Unknown editions get a neutral grey accent.
        /// </summary>
        private static System.Windows.Media.Color Accent(string edition) => edition switch
        {
            "Light" => System.Windows.Media.Color.FromRgb(34, 197, 94),
            "Pro" => System.Windows.Media.Color.FromRgb(244, 180, 0),
            "Ultra" => System.Windows.Media.Color.FromRgb(249, 115, 22),
            "Hyper" => System.Windows.Media.Color.FromRgb(229, 72, 77),
            "InternalBeta" => System.Windows.Media.Color.FromRgb(111, 63, 178),
            "IconChanger2026" => System.Windows.Media.Color.FromRgb(59, 130, 246),
            _ => System.Windows.Media.Color.FromRgb(90, 105, 125)
        };

        private static string EditionName(string edition, bool english) => edition switch
        {
            "InternalBeta" => english ? "Internal Beta" : "Interne Beta",
            "IconChanger2026" => "IconChanger 2026",
            _ => edition
        };

        private static string GroupName(PreviewGroup group, bool english) => group switch
        {
            PreviewGroup.FileTypes => english ? "File type icons" : "Dateityp-Icons",
            PreviewGroup.Apps => english ? "Apps, shortcuts and docks" : "Apps, Verknüpfungen und Docks",
            PreviewGroup.Folders => english ? "Folders and libraries" : "Ordner und Bibliotheken",
            _ => english ? "Main system icons" : "Haupt-Systemicons"
        };

        private static string SafeIconPath(string path)
        {
            string value = (path ?? string.Empty).Replace('\\', '/');
            // Backslashes are converted first so these checks cover both separators. Example:
            // "icons\a.ico" becomes "icons/a.ico" and passes, while "icons/../profile.json" and
            // "icons/c:x" are rejected.
            if (!value.StartsWith("icons/", StringComparison.OrdinalIgnoreCase) || value.StartsWith('/') || value.Contains("../", StringComparison.Ordinal) || value.Contains(':'))
            {
                throw new InvalidDataException("Unsafe icon path / Unsicherer Iconpfad.");
            }
            return value;
        }

        private static byte[] ReadBytes(ZipArchiveEntry entry, long maximum)
        {
            // The declared size is checked before decompressing, and the real decompressed length
            // is checked again afterwards, since the two may differ.
            if (entry.Length < 0 || entry.Length > maximum)
            {
                throw new InvalidDataException("Package entry too large / Paketdatei zu groß.");
            }
            using Stream stream = entry.Open();
            using MemoryStream output = new MemoryStream();
            stream.CopyTo(output);
            if (output.Length > maximum)
            {
                throw new InvalidDataException("Package entry too large / Paketdatei zu groß.");
            }
            return output.ToArray();
        }

        /// <summary>
        /// Property names are matched case-insensitively, and the first match wins. A missing
        /// property throws InvalidDataException. EnumerateObject itself throws if the element is
        /// not a JSON object.
        /// </summary>
        private static JsonElement Property(JsonElement element, string name)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }
            throw new InvalidDataException(name + " is missing / fehlt.");
        }

        private static string Text(JsonElement element, string name)
        {
            JsonElement value = Property(element, name);
            // Non-string values come back as their JSON text, so a number 5 yields "5".
            return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
        }

        /// <summary>
        /// Works like Text, but returns an empty string instead of throwing when the property is
        /// absent.
        /// </summary>
        private static string OptionalText(JsonElement element, string name)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? string.Empty : property.Value.ToString();
                }
            }
            return string.Empty;
        }

        private static int Number(JsonElement element, string name)
        {
            JsonElement value = Property(element, name);
            // Values such as 2.0 or out-of-range integers fail here. A non-number value, such as
            // the string "2", makes TryGetInt32 throw instead.
            if (!value.TryGetInt32(out int number))
            {
                throw new InvalidDataException(name + " is invalid / ungültig.");
            }
            return number;
        }

        /// <summary>
        /// Each plan record carries its own Height so drawing advances y exactly as planning did.
        /// </summary>
        private sealed record RowPlan(PreviewGroup Group, IReadOnlyList<PreviewEntry> Entries, int IconSize, int TileWidth, int Height);
        private sealed record HeaderPlan(PreviewGroup Group, bool Continued, int Height);
        /// <summary>
        /// Blocks holds HeaderPlan and RowPlan items in drawing order. ContentHeight is their
        /// summed height, without the header and footer bands.
        /// </summary>
        private sealed class PagePlan
        {
            public List<object> Blocks { get; } = new List<object>();
            public int ContentHeight { get; set; }
        }
        /// <summary>
        /// HMAC key used to verify signature.bin against the raw bytes of profile.json.
        /// </summary>
        private static readonly byte[] PackageKey = PackageSignature.Key;
    }
}
