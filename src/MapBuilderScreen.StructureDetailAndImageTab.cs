/*
 * Builds two parts of the map builder screen's structures UI: the load detail pane for the
 * selected entry, and the IMAGE section that previews a picture converted into a map.
 * RefreshLoadDetail reads _loadEntries and _loadSelected and splits the pane into a centred hero
 * column and a fixed-width stats column, which AddStructureStatsPanel fills. The IMAGE section
 * keeps its own hosts and texture in fields. Each field or option change calls
 * RefreshImagePreview, which rebuilds the preview from the current text. Every refresh method
 * clears its host and rebuilds it from scratch, so it can be called again after any state change.
 */
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    internal sealed partial class MapBuilderScreen
    {
        /// <summary>The detail pane: a spotlight on the selected structure, with its full shape, name
        /// and LOAD/RENAME/DELETE actions. The list on the left carries only glyphs now; everything
        /// else about an entry lives here.</summary>
        private void RefreshLoadDetail()
        {
            // Until the detail host has been created there is nothing to draw into, so calls made
            // earlier are ignored.
            if (_loadDetailHost == null)
                return;
            // The pane is fully rebuilt each time, so buttons and their lambdas always capture the
            // entry that is selected now.
            _loadDetailHost.Clear();
            // Covers no selection (a negative index) and an index left past the end after the
            // entry list has shrunk; both show the centred placeholder instead of indexing the
            // list.
            if (_loadSelected < 0 || _loadSelected >= _loadEntries.Count)
            {
                var empty = MetaUi.Panel(Neutral, 15f, true, 12);
                empty.style.flexGrow = 1;
                empty.style.justifyContent = Justify.Center;
                empty.style.alignItems = Align.Center;
                empty.Add(Paragraph(Loc.T("gravebuilder.structures.detail_empty",
                    "Select a structure from the list to preview it here.")));
                _loadDetailHost.Add(empty);
                return;
            }
            var entry = _loadEntries[_loadSelected];
            // Local exports use the Accent frame and text tone and game structures use Neutral, so
            // the two kinds can be told apart.
            Color family = entry.Local ? Accent : Neutral;
            var frame = MetaUi.Panel(family, 15f, true, PanelEdge);
            frame.style.flexGrow = 1;
            _loadDetailHost.Add(frame);

            var split = Row();
            split.style.flexGrow = 1;
            // Without this, the row's children would not stretch across the cross axis.
            split.style.alignItems = Align.Stretch;   // the right-hand stats column then fills the frame's full height, rather than shrinking to its own content
            frame.Add(split);

            var hero = DetailHero(split);
            int cellCount;
            // cellCount comes back from building the 320-wide preview and is reused by the tag
            // line and the TILES row, so the shape is counted only once.
            var sil = EntryPreview(entry, 320, out cellCount);
            hero.Add(sil);
            // Rename mode applies only to local exports; otherwise the upper-cased name is shown.
            if (_structRenaming && entry.Local)
            {
                var renameRow = new VisualElement();
                renameRow.style.width = 320;
                renameRow.style.marginTop = 24;
                // Seeds the field with any text typed so far, falling back to the current label;
                // each edit writes back to _structRenameText without a redraw, so typing keeps
                // focus.
                renameRow.Add(Field(Loc.T("gravebuilder.structures.rename_label", "NEW NAME"), _structRenameText ?? entry.Label,
                    v => _structRenameText = v, out _));
                hero.Add(renameRow);

                var actionRow = Row();
                actionRow.style.justifyContent = Justify.Center;
                actionRow.style.marginTop = 4;
                actionRow.style.marginBottom = 16;
                // Hands the entry and whatever text is in the field at click time to
                // RenameLocalStructure.
                var saveBtn = CompactActionBtn(Loc.T("gravebuilder.structures.rename_save", "SAVE NAME"),
                    () => RenameLocalStructure(entry, _structRenameText), true, Accent, 17f, 30f);
                saveBtn.style.marginRight = PanelGap;
                actionRow.Add(saveBtn);
                // Leaving rename mode only needs the flag cleared and a redraw; the RENAME button
                // reseeds _structRenameText on its next use.
                actionRow.Add(CompactActionBtn(Loc.T("gravebuilder.structures.rename_cancel", "CANCEL"),
                    () => { _structRenaming = false; RefreshLoadDetail(); }, true, null, 17f, 30f));
                hero.Add(actionRow);
            }
            else
            {
                var nameLabel = MetaUi.Text(entry.Label.ToUpperInvariant(), MetaUi.Face.Display, 32, MetaUi.TextTone(family), 2f);
                nameLabel.style.marginTop = 24;
                MetaUi.Center(nameLabel);
                hero.Add(nameLabel);
            }

            string tag = entry.Local ? Loc.T("gravebuilder.structures.detail_tag_yours", "YOUR EXPORT")
                                     : Loc.T("gravebuilder.structures.detail_tag_game", "GAME STRUCTURE");
            // With a cell count of 1234, for example, the tag reads like "YOUR EXPORT · 1234
            // cells" via the localised template; when the count is zero or less only the bare tag
            // is shown.
            var tagLabel = MetaUi.Text(
                cellCount > 0 ? Loc.F("gravebuilder.structures.detail_tag_cells", "{tag} · {n} cells", ("tag", tag), ("n", cellCount)) : tag,
                MetaUi.Face.Small, 14f, DimText, 1.5f);
            tagLabel.style.marginTop = 6;
            tagLabel.style.marginBottom = 16;
            MetaUi.Center(tagLabel);
            hero.Add(tagLabel);

            // The text differs by kind because loading a local export fills the EXPORT form, while
            // loading a game structure resets it.
            var desc = MetaUi.Text(
                entry.Local ? Loc.T("gravebuilder.structures.detail_desc_local",
                    "Your own export. Loading it replaces the map on screen (undoable) and fills in the EXPORT tab's form, ready to re-export.")
                            : Loc.T("gravebuilder.structures.detail_desc_game",
                    "One of the game's own structures. Loading it replaces the map on screen (undoable) and resets the EXPORT tab's form."),
                MetaUi.Face.Small, 15, BodyText, 0.5f, true);
            desc.style.maxWidth = 480;   // keeps the paragraph a comfortable column for reading on wider layouts
            desc.style.marginBottom = 22;
            MetaUi.Center(desc);
            hero.Add(desc);

            // In rename mode the usual actions are hidden, so SAVE NAME and CANCEL are the only
            // buttons shown.
            if (!_structRenaming)
            {
                var actions = Row();
                actions.style.flexWrap = Wrap.Wrap;
                actions.style.justifyContent = Justify.Center;
                var loadBtn = CompactActionBtn(Loc.T("gravebuilder.structures.load_selected", "LOAD SELECTED"),
                    LoadSelected, true, Accent, 17f, 36f);
                loadBtn.style.marginRight = PanelGap;
                actions.Add(loadBtn);
                // RENAME and DELETE are offered only for local exports.
                if (entry.Local)
                {
                    // Enters rename mode with the text reset to the current label, then redraws so
                    // the field replaces the name label.
                    var renameBtn = CompactActionBtn(Loc.T("gravebuilder.structures.rename_button", "RENAME"),
                        () => { _structRenaming = true; _structRenameText = entry.Label; RefreshLoadDetail(); }, true, null, 17f, 36f);
                    renameBtn.style.marginRight = PanelGap;
                    actions.Add(renameBtn);
                    // The delete action goes straight to DeleteLocalStructure for this entry.
                    var deleteBtn = CompactActionBtn(Loc.T("gravebuilder.structures.delete_button", "DELETE"),
                        () => DeleteLocalStructure(entry), true, MetaUi.Crimson, 17f, 36f);
                    actions.Add(AttachTooltip(deleteBtn, Loc.T("gravebuilder.structures.delete_tooltip",
                        "Delete this export's files (asks first).")));
                }
                hero.Add(actions);
            }

            // The stats column is added after the hero, so it sits at the right-hand end of the
            // row.
            AddStructureStatsPanel(DetailStatsColumn(split), entry, cellCount);
        }

        /// <summary>A row's main half: a centred column that takes the room the stats column leaves.</summary>
        private static VisualElement DetailHero(VisualElement split)
        {
            // flexGrow 1 lets this column take whatever width the fixed stats column leaves.
            var holder = new VisualElement();
            holder.style.flexGrow = 1;
            holder.style.alignItems = Align.Center;
            holder.style.justifyContent = Justify.Center;
            split.Add(holder);
            return holder;
        }

        /// <summary>A fixed-width column along a row's right-hand edge, taking no share of the
        /// structure-preview half's room.</summary>
        private static VisualElement DetailStatsColumn(VisualElement split)
        {
            var panel = new VisualElement();
            // Its width comes from the DetailStatsColumnWidth constant, and the 36 left margin
            // keeps it clear of the hero.
            panel.style.width = DetailStatsColumnWidth;
            panel.style.flexShrink = 0;   // never yield its own width to the structure-preview half's when the row is tight
            panel.style.marginLeft = 36;
            panel.style.justifyContent = Justify.Center;
            split.Add(panel);
            return panel;
        }

        /// <summary>A framed card, all padded the same, to stack separate stat groups as their own cards.</summary>
        private static VisualElement StatCard(Color family)
        {
            var card = MetaUi.Panel(family, PanelEdge, true, 20);
            // The bottom margin spaces cards stacked in the same column.
            card.style.marginBottom = 16;
            return card;
        }

        /// <summary>The detail pane's right-hand block: structure data (what's in it) on top, then
        /// free-text COMPOSITION NOTES when there are any, each in its own card.</summary>
        private static void AddStructureStatsPanel(VisualElement host, LoadEntry entry, int cellCount)
        {
            // The TILES row is always present and uses the preview's cell count, formatted with
            // grouping for Loc.Culture.
            var stats = StatCard(Accent);
            stats.Add(Head(Loc.T("gravebuilder.structures.data_head", "STRUCTURE DATA"), true));
            MetaUi.TableRow(stats, Loc.T("gravebuilder.structures.stat_tiles", "TILES"), cellCount.ToString("n0", Loc.Culture));

            // Rows go into the stats card straight away; note lines are collected here and only
            // get a card of their own if at least one was added.
            var notes = new System.Collections.Generic.List<string>();
            if (entry.Local)
            {
                // Breakdown by layer: absent layers omitted, sorted ascending.
                var counts = LocalLayerCounts(entry.DefPath);
                // When no counts come back, the local entry shows only TILES.
                if (counts != null)
                {
                    // Layers appear in ascending number order. Each one gets a coloured count row
                    // and a note pairing its colour name with its caption.
                    foreach (int l in counts.Keys.OrderBy(l => l))
                    {
                        MetaUi.TableRow(stats, LayerColourName(l), counts[l].ToString("n0", Loc.Culture),
                            StructureSilhouette.LayerColour(l));
                        notes.Add(LayerColourName(l) + " — " + LayerCaption(l));
                    }
                }
            }
            else if (entry.Def != null)
            {
                var def = entry.Def;
                // A missing bands array counts as zero bands.
                int bandCount = def.bands?.Length ?? 0;
                MetaUi.TableRow(stats, Loc.T("gravebuilder.structures.stat_bands", "BANDS"), bandCount.ToString());
                // The first band is not counted as sealed: three sealed bands show SEALED LAYERS
                // 2, and a single band shows no row and no note.
                if (def.sealedLayers && bandCount > 1)
                {
                    MetaUi.TableRow(stats, Loc.T("gravebuilder.structures.stat_sealed", "SEALED LAYERS"), (bandCount - 1).ToString(), Accent);
                    notes.Add(Loc.T("gravebuilder.structures.note_sealed", "Sealed layers. Deeper bands open as it's cleared."));
                }

                // The sums run over every band. Two bands with explosive 3 and swarm 2 each give
                // 10 hostiles, and rich deposits are summed the same way from the special and meta
                // fields.
                int hostileCount = 0, richCount = 0;
                if (def.bands != null)
                    foreach (var band in def.bands)
                    {
                        hostileCount += band.explosive + band.lightning + band.voidTiles + band.swarm;
                        richCount += band.special1 + band.special2 + band.special3 + band.meta1;
                    }
                // A total of zero adds neither the row nor the note, and the same holds for rich
                // deposits below.
                if (hostileCount > 0)
                {
                    MetaUi.TableRow(stats, Loc.T("gravebuilder.structures.stat_hostiles", "HOSTILES"), hostileCount.ToString("n0", Loc.Culture), MetaUi.Crimson);
                    notes.Add(Loc.T("gravebuilder.structures.note_hostiles", "Hostiles nest inside."));
                }
                if (richCount > 0)
                {
                    MetaUi.TableRow(stats, Loc.T("gravebuilder.structures.stat_rich", "RICH DEPOSITS"), richCount.ToString("n0", Loc.Culture), MetaUi.TealLt);
                    notes.Add(Loc.T("gravebuilder.structures.note_rich", "Rich deposits seeded deep."));
                }
            }
            // The stats card is added after all its rows, so it sits above any notes card.
            host.Add(stats);

            // When there are no notes (for example a game entry with no Def) the column holds only
            // the stats card.
            if (notes.Count > 0)
            {
                var composition = StatCard(MetaUi.TealLt);
                composition.Add(Head(Loc.T("gravebuilder.structures.notes_head", "COMPOSITION NOTES"), true, MetaUi.TealLt));
                foreach (var n in notes)
                    MetaUi.Bullet(composition, n);
                host.Add(composition);
            }
        }

        /// <summary>Main tab's IMAGE section: file path, max grid size and alpha threshold in a
        /// fixed-width rail, and a live preview of the conversion beside it.</summary>
        private void BuildLoadImageSection(VisualElement page)
        {
            // The split fills the rest of the page, and minHeight 0 allows it to shrink below its
            // content's natural height.
            var split = Row();
            // The row must be able to shrink if its contents exceed the window's height.
            split.style.flexGrow = 1;   // fills the rest of the page
            split.style.flexShrink = 1;
            split.style.minHeight = 0;
            page.Add(split);

            var form = new VisualElement { name = "map-builder-image-form" };
            // The form rail has the same fixed width as the library list, and flexShrink 0 keeps
            // it at that width.
            form.style.width = LibraryListWidth;
            form.style.flexShrink = 0;   // never yield its own share to the preview column's
            form.style.marginRight = 28;
            split.Add(form);
            form.Add(Paragraph(Loc.T("gravebuilder.image.intro",
                "Turns a PNG or JPEG into a map in the substrate colours: one cell per sampled pixel, transparent pixels become gaps. PALETTE matches each pixel to the nearest substrate colour; LUMINANCE picks it by brightness alone. Loading replaces the map and can be undone, so try the options and compare.")));

            // Every edit to the path rebuilds the preview at once. The field itself is kept in
            // _imagePathField.
            var pathRow = Field(Loc.T("gravebuilder.image.path_label", "Image path"), _imagePathText, v => { _imagePathText = v; RefreshImagePreview(); }, out _imagePathField);
            AttachTooltip(pathRow, Loc.T("gravebuilder.image.path_tooltip",
                "The full path to a .png or .jpg file, e.g. C:\\Pictures\\logo.png. Surrounding quotes (from Copy as path) are fine."));
            form.Add(pathRow);
            form.Add(AttachTooltip(ChipBtn(Loc.T("gravebuilder.image.browse_button", "BROWSE…"), BrowseImage, true, null, false),
                Loc.T("gravebuilder.image.browse_tooltip", "Opens a file picker to choose a PNG or JPEG.")));
            // The size text is parsed and clamped only when the preview or the load reads it, so
            // any string can be stored here.
            var sizeRow = Field(Loc.T("gravebuilder.image.size_label", "Max grid size"), _imageSizeText, v => { _imageSizeText = v; RefreshImagePreview(); }, out _imageSizeField);
            AttachTooltip(sizeRow, Loc.F("gravebuilder.image.size_tooltip", "How many cells the image's longer side spans, {min} to {max}. The other side follows the image's own shape. Bigger keeps more detail but makes a larger map.", ("min", 1), ("max", MaxImageSize)));
            // Like the size, the alpha text is kept raw and checked later in RefreshImagePreview.
            var alphaRow = Field(Loc.T("gravebuilder.image.alpha_label", "Alpha threshold"), _imageAlphaText, v => { _imageAlphaText = v; RefreshImagePreview(); }, out _imageAlphaField);
            AttachTooltip(alphaRow, Loc.T("gravebuilder.image.alpha_tooltip",
                "0 to 255. Pixels less opaque than this become gaps. 0 keeps every pixel, even fully transparent ones; raise it to trim a soft-edged cutout."));
            form.Add(FieldRow(sizeRow, alphaRow));

            // The options host must exist before RefreshImageOptions runs, because that method
            // returns early while the host is null.
            _imageOptionsHost = new VisualElement();
            form.Add(_imageOptionsHost);
            RefreshImageOptions();

            form.Add(AttachTooltip(CompactActionBtn(Loc.T("gravebuilder.image.load_button", "LOAD IMAGE"), LoadImage, true, null, 15f, 28f), Loc.T("gravebuilder.image.load_tooltip",
                "Replaces the map with the image and takes you back to it. Can be undone.")));

            // The preview host is set before the first RefreshImagePreview call. Field callbacks
            // that fire earlier return at its null check.
            _imagePreviewHost = new VisualElement { name = "map-builder-image-preview" };
            _imagePreviewHost.style.flexGrow = 1;
            _imagePreviewHost.style.minWidth = 0;   // without this the preview pushes the form rail off-screen rather than wrapping/yielding
            split.Add(_imagePreviewHost);
            RefreshImagePreview();
        }

        /// <summary>Rebuilds the IMAGE section's preview panel from the current path/size/alpha fields:
        /// a texture of the converted map, letterboxed by the panel's layout. Destroys the previous
        /// preview's texture each call.</summary>
        private void RefreshImagePreview()
        {
            // Without the host there is nowhere to draw, and the old texture is left alone too.
            if (_imagePreviewHost == null) return;
            _imagePreviewHost.Clear();
            // The previous preview texture is destroyed before anything else, so a failed rebuild
            // never keeps a stale texture alive.
            if (_imagePreviewTex != null) { UnityEngine.Object.Destroy(_imagePreviewTex); _imagePreviewTex = null; }

            var panel = MetaUi.Panel(Neutral, 15f, true, PanelEdge);
            panel.style.flexGrow = 1;
            panel.style.justifyContent = Justify.Center;
            panel.style.alignItems = Align.Center;
            _imagePreviewHost.Add(panel);

            // Trims, strips quote characters at either end, then trims again: input such as  "C:\a
            // b.png"  with spaces outside the quotes ends as C:\a b.png.
            string raw = (_imagePathText ?? "").Trim().Trim('"').Trim();
            // Each failed check puts one message in the panel and returns; no texture is created
            // on these paths.
            if (raw.Length == 0) { panel.Add(Paragraph(Loc.T("gravebuilder.image.preview_prompt", "Pick a PNG or JPEG to preview the converted map here."))); return; }
            if (!System.IO.File.Exists(raw)) { panel.Add(Paragraph(Loc.F("gravebuilder.image.preview_no_file", "No file at '{path}'.", ("path", raw)))); return; }
            // Both numbers must parse as whole integers before the image is read.
            if (!int.TryParse((_imageSizeText ?? "").Trim(), out int size) || !int.TryParse((_imageAlphaText ?? "").Trim(), out int alpha))
            { panel.Add(Paragraph(Loc.T("gravebuilder.image.preview_bad_number", "Enter a whole number for Max grid size and Alpha threshold to preview the converted map."))); return; }
            // Values out of range are clamped rather than rejected: size 0 becomes 1, and alpha
            // 300 becomes 255.
            size = Mathf.Clamp(size, 1, MaxImageSize);
            alpha = Mathf.Clamp(alpha, 0, 255);

            // Declared outside the try so the finally can destroy the decoded image on every exit,
            // including the early returns inside the try and any exception.
            Texture2D source = null;
            try
            {
                var bytes = System.IO.File.ReadAllBytes(raw);
                // The 2x2 size is only a placeholder: LoadImage replaces the size and contents
                // with the decoded file.
                source = new Texture2D(2, 2);
                if (!source.LoadImage(bytes)) { panel.Add(Paragraph(Loc.F("gravebuilder.image.preview_unreadable", "'{file}' couldn't be read as an image. PNG and JPEG are supported.", ("file", System.IO.Path.GetFileName(raw))))); return; }
                // The luminance, invert and dither flags from the option switches go into the
                // conversion, so the preview uses the same settings as the load.
                var map = ImageToMap(source, size, alpha, _imageLuminance, _imageInvert, _imageDither);
                // A null map is reported as producing no cells, with the threshold actually used
                // after clamping.
                if (map == null) { panel.Add(Paragraph(Loc.F("gravebuilder.image.preview_no_cells", "'{file}' produced no cells: every pixel is below the alpha threshold ({threshold}). Lower it to keep more.", ("file", System.IO.Path.GetFileName(raw)), ("threshold", alpha)))); return; }

                Texture2D prev = RenderMapPreview(map);
                if (prev == null) { panel.Add(Paragraph(Loc.T("gravebuilder.image.preview_render_failed", "Couldn't render a preview."))); return; }
                // The new texture is kept in the field until the next refresh destroys it, since
                // the canvas background still shows it.
                _imagePreviewTex = prev;

                // Contain keeps the map's own aspect ratio inside the box, centred on both axes.
                var canvas = new VisualElement { pickingMode = PickingMode.Ignore };
                canvas.style.width = Length.Percent(88f);
                canvas.style.height = Length.Percent(80f);
                canvas.style.backgroundImage = new StyleBackground(prev);
                canvas.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                canvas.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
                canvas.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
                canvas.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
                panel.Add(canvas);

                // The caption shows the converted cell count and only the file's name, not its
                // full path.
                var caption = MetaUi.Text(Loc.F("gravebuilder.image.preview_caption", "{n} cells · {file}", ("n", map.cells.Count), ("file", System.IO.Path.GetFileName(raw))), MetaUi.Face.Small, 14f, DimText, 1f);
                caption.style.marginTop = PanelEdge;
                panel.Add(caption);
            }
            catch (System.Exception ex) { panel.Add(Paragraph(Loc.F("gravebuilder.image.preview_read_failed", "Couldn't read '{file}': {error}", ("file", System.IO.Path.GetFileName(raw)), ("error", ex.Message)))); }
            finally { if (source != null) UnityEngine.Object.Destroy(source); }
        }

        /// <summary>Renders a map's cells as a tightly-cropped image, a 2x2 dot per hex cell in its
        /// layer colour (only the ratio matters, since the caller scales the panel to fit anyway).
        /// Used for the IMAGE tab's conversion preview.</summary>
        private static Texture2D RenderMapPreview(SandboxMap map)
        {
            // Returning null for a null or empty map makes the caller show the render-failed
            // message.
            if (map == null || map.cells.Count == 0) return null;
            // The first pass finds the cell positions' bounding box, so the texture is cropped to
            // the cells actually present.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var k in map.cells.Keys)
            {
                // Axial hex coordinates become centre positions with unit size: each x step moves
                // sqrt(3) across, each y step moves 1.5 down and half a step across.
                float px = Mathf.Sqrt(3f) * (k.x + k.y / 2f), py = 1.5f * k.y;
                minX = Mathf.Min(minX, px); maxX = Mathf.Max(maxX, px);
                minY = Mathf.Min(minY, py); maxY = Mathf.Max(maxY, py);
            }
            // The scale turns the sqrt(3) spacing between horizontal neighbours into 2 pixels,
            // matching the 2x2 dot size.
            float perPixel = 2f / Mathf.Sqrt(3f);   // pixels per hex unit
            // The +4 leaves a border around the dots. A single cell gives a 4x4 texture with its
            // dot at columns 1 to 2 and rows 1 to 2.
            int w = Mathf.CeilToInt((maxX - minX) * perPixel) + 4, h = Mathf.CeilToInt((maxY - minY) * perPixel) + 4;
            // Bilinear filtering smooths the small image when the panel scales it up.
            // HideAndDontSave keeps the texture out of the scene and saving, so it must be
            // destroyed explicitly.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px32 = new Color32[w * h];   // rows left default-transparent where no cell lands
            foreach (var kv in map.cells)
            {
                var k = kv.Key;
                var c = (Color32)StructureSilhouette.LayerColour(kv.Value.layer);
                // The +1 offset, together with dx going up to 1, keeps the right-hand dot column
                // inside the border.
                int x = Mathf.RoundToInt((Mathf.Sqrt(3f) * (k.x + k.y / 2f) - minX) * perPixel) + 1;
                // Because of the flip, cells with a larger y coordinate land on lower rows and are
                // drawn further down the image.
                int y = h - 2 - Mathf.RoundToInt((1.5f * k.y - minY) * perPixel);   // flip: texture row 0 is the bottom edge
                // The bounds test skips any pixel outside the texture instead of writing past the
                // array.
                for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) { int px2 = x + dx, py2 = y - dy; if (px2 >= 0 && px2 < w && py2 >= 0 && py2 < h) px32[py2 * w + px2] = c; }   // 2x2 per cell
            }
            // Every pixel is uploaded in one call; Apply then sends the data to the GPU without
            // mipmaps.
            tex.SetPixels32(px32);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>IMAGE tab's own conversion options below the path/size/alpha fields: the two
        /// colour methods as a segmented switch, then DITHER (PALETTE only) and INVERT (LUMINANCE
        /// only). Refreshed on every toggle rather than restyled, so the switch always reads right.</summary>
        private void RefreshImageOptions()
        {
            // Like the other refresh methods, this one returns early while its host is null and
            // otherwise rebuilds the switches from the current flags.
            if (_imageOptionsHost == null) return;
            _imageOptionsHost.Clear();
            var row = Row();
            row.style.flexWrap = Wrap.Wrap;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 6;
            // The colour switch goes through SetImageLuminance. The DITHER and INVERT switches
            // below set their own flag, rebuild this row, then refresh the preview.
            row.Add(SegmentSwitch(
                Loc.T("gravebuilder.image.colours_caption", "COLOURS"),
                Loc.T("gravebuilder.image.colours_palette", "PALETTE"),
                Loc.T("gravebuilder.image.colours_luminance", "LUMINANCE"),
                _imageLuminance, SetImageLuminance, true, 320f,
                Loc.T("gravebuilder.image.colours_tooltip",
                    "PALETTE: each pixel becomes the substrate colour nearest its own (blue, pink, gold, purple); dark or greyish pixels become grey. LUMINANCE: hue is ignored; the image's brightness is stretched to its full range and split into five steps, darkest = layer 5 (Purple), lightest = layer 1 (Grey).")));
            // DITHER is passed !_imageLuminance and INVERT is passed _imageLuminance, matching the
            // PALETTE-only and LUMINANCE-only rules in their tooltips.
            row.Add(SegmentSwitch(
                Loc.T("gravebuilder.image.dither_caption", "DITHER"),
                Loc.T("gravebuilder.image.dither_off", "OFF"),
                Loc.T("gravebuilder.image.dither_on", "ON"),
                _imageDither, v => { _imageDither = v; RefreshImageOptions(); RefreshImagePreview(); }, !_imageLuminance, 200f,
                Loc.T("gravebuilder.image.dither_tooltip",
                    "PALETTE only. When on, each pixel's colour error is spread to its neighbours, so gradients and photos read as a mix of colours instead of flat bands. Off matches each pixel on its own.")));
            row.Add(SegmentSwitch(
                Loc.T("gravebuilder.image.invert_caption", "INVERT"),
                Loc.T("gravebuilder.image.invert_off", "OFF"),
                Loc.T("gravebuilder.image.invert_on", "ON"),
                _imageInvert, v => { _imageInvert = v; RefreshImageOptions(); RefreshImagePreview(); }, _imageLuminance, 200f,
                Loc.T("gravebuilder.image.invert_tooltip",
                    "LUMINANCE only. Flips the brightness steps, so the lightest pixels get the highest layer instead of the darkest.")));
            _imageOptionsHost.Add(row);
        }
    }
}
