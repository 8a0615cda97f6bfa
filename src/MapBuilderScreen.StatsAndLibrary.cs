using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder;

internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost {
    #region Layout

    /// <summary>
    ///     Live map stats: painted cells, map radius and special tiles on the first
    ///     row, the painted cells of each substrate colour on the second.
    /// </summary>
    private VisualElement BuildStatsReadout() {
        VisualElement block = new() { name = "map-builder-stats" };
        block.style.flexDirection = FlexDirection.Column;
        block.style.justifyContent = Justify.Center;
        // With a shrink factor of 0.2, the readout gives up space at a fifth of the rate of
        // siblings shrinking at 1. Overflow is hidden, so squeezed items are clipped rather than
        // pushing the layout.
        block.style.flexShrink = 0.2f;
        block.style.overflow = Overflow.Hidden;
        block.style.marginRight = 28f;

        // Row 1: CELLS, RADIUS and SPECIAL.
        VisualElement row1 = Row();
        row1.style.alignItems = Align.Center;
        row1.style.justifyContent = Justify.FlexEnd;
        row1.style.marginBottom = 4f;
        block.Add(row1);
        ReadoutItem(row1, "cells", Loc.T("gravebuilder.stats.cells", "CELLS"), null);
        ReadoutItem(row1, "radius", Loc.T("gravebuilder.stats.radius", "RADIUS"), null);
        ReadoutItem(row1, "specials", Loc.T("gravebuilder.stats.special", "SPECIAL"), null);

        // Row 2: the five substrate colours, each chipped with the colour
        // it's painted as and carrying its own running count.
        VisualElement row2 = Row();
        row2.style.alignItems = Align.Center;
        row2.style.justifyContent = Justify.FlexEnd;
        block.Add(row2);
        // The ids run L1 to L5, one per substrate colour from
        // StructureSilhouette.LayerColour(1..5). The readout looks values up by these strings.
        for (int i = 1; i <= 5; i++) {
            ReadoutItem(row2, "L" + i, null, StructureSilhouette.LayerColour(i));
        }

        return AttachTooltip(block, Loc.T("gravebuilder.stats.tooltip",
            "Live map stats. Top line: painted cells, map radius, and special tiles (enemy markers and shards). Bottom line: painted cells of each substrate colour (Grey, Blue, Pink, Gold, Purple)."));
    }

    /// <summary>
    ///     One stat slot: an optional faint caption, an optional chip in a substrate
    ///     colour, and the value label, registered under @id so the readout can
    ///     reassign its text. The slot ignores picks, so hover reaches the
    ///     readout's tooltip.
    /// </summary>
    private void ReadoutItem(VisualElement host, string id, string caption, Color? chip) {
        const float itemEdge = 18f;
        VisualElement item = Row();
        item.style.alignItems = Align.Center;
        item.style.marginLeft = itemEdge;
        item.pickingMode = PickingMode.Ignore;
        if (caption != null) {
            Label cap = MetaUi.Text(caption, MetaUi.Face.Mono, 14f, DimText, 2f, false);
            cap.style.marginRight = 6f;
            item.Add(cap);
        }

        if (chip != null) {
            VisualElement swatch = new() { pickingMode = PickingMode.Ignore };
            swatch.style.width = 12f;
            swatch.style.height = 12f;
            swatch.style.marginRight = 6f;
            swatch.style.backgroundColor = chip.Value;
            TerminalUi.Border(swatch, 1f, MetaUi.Fade(MetaUi.Ink, 0.35f));
            item.Add(swatch);
        }

        Label value = MetaUi.Text("-", MetaUi.Face.Number, 16f, MetaUi.Ink, 1f, false);
        item.Add(value);
        host.Add(item);
        // The value label is stored under id for later text updates. Reusing an id replaces the
        // stored label, and the earlier one stays on screen but is no longer updated.
        _statValues[id] = value;
    }

    #endregion

    #region Library

    /// <summary>
    ///     Open the library, first committing whatever stroke is open so the map is
    ///     exactly what the library's commands will read.
    /// </summary>
    private void OpenLibrary() {
        if (_libraryOpen || _doc == null || _doc.rootVisualElement == null) {
            return;
        }

        // The open stroke is committed before the flag is set and the page is built, so library
        // commands read a finished map. A second call while open, or a call with no document root,
        // does nothing.
        CommitAction();
        _libraryOpen = true;
        ShowLibrary(_doc.rootVisualElement);
    }

    /// <summary>
    ///     Return from the library overlay to the paint view, restoring the paint
    ///     view's tooltip and status hosts and dropping the library's references.
    /// </summary>
    private void CloseLibrary() {
        if (!_libraryOpen) {
            return;
        }

        // The flag is cleared first, so a second close is a no-op. The tooltip is hidden while
        // _tooltipOwner still points into the library page being removed.
        _libraryOpen = false;
        HideTooltip(_tooltipOwner);
        _libraryOverlay?.RemoveFromHierarchy();
        _libraryOverlay = null;

        // The paint hosts are restored before their saved copies are nulled. The other way round
        // would leave the paint view with no tooltip or status host.
        _tipStage = _stage;
        _tooltip = _paintTooltip;
        _tooltipText = _paintTooltipText;
        _tooltipOwner = null;
        _statusHost = _paintStatusHost;
        _paintTooltip = null;
        _paintTooltipText = null;
        _paintStatusHost = null;
        _idHint = null;
        _nameHint = null;
        _moneyHint = null;
        _loadRowPaint.Clear();
        _loadHover = -1;
        _bandHost = null;
        _loadListHost = null;
        _loadDetailHost = null;
        _loadHolders.Clear();
        _libraryTabRow = null;
        _libraryTabPages.Clear();
        _partRowPaint.Clear();
        _partHover = -1;
        _partDetailHost = null;
        _partSaveHost = null;
        _partsListHost = null;
        _partNameField = null;
        _imagePathField = null;
        _imageSizeField = null;
        _imageAlphaField = null;
        _imageOptionsHost = null;
        _imagePreviewHost = null;
        // A Texture2D is a native Unity object and dropping the reference does not free it, so the
        // preview texture is destroyed explicitly.
        if (_imagePreviewTex != null) {
            Destroy(_imagePreviewTex);
            _imagePreviewTex = null;
        }

        _loadSummary = null;
        _partsSummary = null;
        _idField = null;
        _nameField = null;
        _moneyField = null;
        // The last status is replayed into the restored paint host, so a notice raised in the
        // library stays visible on the map.
        if (_lastStatus != null) {
            SetStatus(_lastStatus, _lastStatusError, false);
        }

        LayoutPanels();
    }

    /// <summary>
    ///     Build the library page over the whole screen: the hub art, the centred
    ///     tab title, and the framed library view.
    /// </summary>
    /// <param name="root">Document root to dock the page into.</param>
    private void ShowLibrary(VisualElement root) {
        HideTooltip(_tooltipOwner);
        // Save the paint view's tooltip and status hosts before BuildLibraryView replaces
        // _statusHost and _tipStage and BuildTooltip runs. Saving afterwards would store the
        // library's hosts, and CloseLibrary would have nothing to restore.
        _paintTooltip = _tooltip;
        _paintTooltipText = _tooltipText;
        _paintStatusHost = _statusHost;

        // Dimmed overlay that takes picks, so the painted map behind is covered.
        _libraryOverlay = new VisualElement { name = "map-builder-library-overlay", pickingMode = PickingMode.Position };
        _libraryOverlay.style.position = Position.Absolute;
        _libraryOverlay.style.left = 0;
        _libraryOverlay.style.top = 0;
        _libraryOverlay.style.right = 0;
        _libraryOverlay.style.bottom = 0;
        _libraryOverlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.7f);
        root.Add(_libraryOverlay);

        // The hub art, filling the whole overlay.
        LibraryArtFrame art = new(AssetCatalog.Load<Texture2D>("Assets/UI/Textures/UI_BG1.png"));
        art.style.position = Position.Absolute;
        art.style.left = 0;
        art.style.top = 0;
        art.style.right = 0;
        art.style.bottom = 0;
        _libraryOverlay.Add(art);

        // Title host, placed as percentages of the art.
        VisualElement body = new() { pickingMode = PickingMode.Ignore };
        body.style.position = Position.Absolute;
        // These insets are fractions of the overlay, which the art fills. Left 43.906% and right
        // 44.102% leave a title box about 11.99% wide. Top 3.403% and bottom 93.542% leave about
        // 3.06% of the height.
        body.style.left = Length.Percent(43.9060008f);
        body.style.right = Length.Percent(44.102f);
        body.style.top = Length.Percent(3.403f);
        body.style.bottom = Length.Percent(93.542f);
        body.style.flexDirection = FlexDirection.Row;
        body.style.justifyContent = Justify.Center;
        body.style.alignItems = Align.Center;
        _libraryOverlay.Add(body);

        _libraryCentreTitle = MetaUi.Center(MetaUi.Text(LibraryTabTitle(_libraryTab), MetaUi.Face.Display, 20f, Accent, 2f, false));
        body.Add(_libraryCentreTitle);

        VisualElement padBody;
        VisualElement foot;
        VisualElement frame = TerminalUi.Frame(_libraryOverlay, Accent,
            Loc.T("gravebuilder.library.frame_title", "MAP BUILDER · LIBRARY"), out padBody, out foot,
            "map-builder-library-frame");
        // The frame's insets are percentages of the art, so it lands on the same
        // spot at every screen size.
        frame.style.left = Length.Percent(2.3828125f);
        frame.style.top = Length.Percent(10.9722222f);
        frame.style.right = Length.Percent(2.46093869f);
        frame.style.bottom = Length.Percent(12.847221f);

        // Viewport insets and the stripe band, matching the rest of the UI.
        padBody.style.flexDirection = FlexDirection.Column;
        padBody.style.paddingLeft = 3f;
        padBody.style.paddingRight = 3f;
        padBody.style.paddingTop = 0f;
        padBody.style.paddingBottom = 0f;
        VisualElement bar = TerminalUi.SpectrumBar(4f, 6);
        bar.style.marginBottom = 6f;
        padBody.Add(bar);

        BuildLibraryView(padBody, foot);
        // The same replay runs here into the library's new status host, so the current notice
        // carries over when the overlay opens.
        if (_lastStatus != null) {
            SetStatus(_lastStatus, _lastStatusError, false);
        }
    }

    /// <summary>
    ///     The library page's content: the foot hint and back key, a tab row
    ///     (Structures, Parts, Image, Export), one page per tab with only the
    ///     selected one shown, and the status host under the pages.
    /// </summary>
    private void BuildLibraryView(VisualElement body, VisualElement foot) {
        foot.Add(MetaUi.Text(Loc.T("gravebuilder.library.foot_hint",
                "LOAD A STRUCTURE, AN IMAGE OR A SAVED PART, OR EXPORT THIS MAP"),
            MetaUi.Face.Number, 18f, DimText, 2f, false));
        TerminalUi.FootKeys(foot, 18f).Add(TerminalUi.FootKey("map-builder-back",
            Loc.T("gravebuilder.library.foot_back", "BACK TO MAP"), Accent, CloseLibrary, true, 380f, false));

        VisualElement page = new() { name = "map-builder-library" };
        page.style.flexGrow = 1;
        page.style.flexDirection = FlexDirection.Column;
        page.style.overflow = Overflow.Hidden;
        body.Add(page);

        // Tooltips live inside the library page while it is up.
        _tipStage = page;

        // Tab row with a faint accent underline.
        _libraryTabRow = Row();
        _libraryTabRow.style.flexShrink = 0;
        _libraryTabRow.style.flexWrap = Wrap.Wrap;
        _libraryTabRow.style.alignItems = Align.Center;
        _libraryTabRow.style.paddingLeft = 40f;
        _libraryTabRow.style.paddingRight = 40f;
        _libraryTabRow.style.paddingTop = PanelEdge;
        _libraryTabRow.style.borderBottomWidth = 1f;
        _libraryTabRow.style.borderBottomColor = MetaUi.Fade(Accent, 0.25f);
        page.Add(_libraryTabRow);

        VisualElement tabPages = new() { name = "map-builder-library-pages" };
        tabPages.style.flexGrow = 1;
        tabPages.style.flexShrink = 1;
        tabPages.style.minHeight = 0;
        page.Add(tabPages);

        // Save notices and export results.
        _statusHost = new VisualElement { pickingMode = PickingMode.Ignore };
        _statusHost.style.flexShrink = 0;
        _statusHost.style.marginLeft = Length.Percent(24f);
        _statusHost.style.marginRight = Length.Percent(24f);
        _statusHost.style.marginTop = 8f;
        _statusHost.style.marginBottom = PanelEdge;
        page.Add(_statusHost);

        BuildTooltip();

        // One page per tab; only the selected one is in the layout (display:none
        // removes the others' space).
        BuildLoadStructureSection(LibraryTabPage(tabPages, LibraryTab.Structures, false));
        BuildLoadPartSection(LibraryTabPage(tabPages, LibraryTab.Parts, false));
        BuildLoadImageSection(LibraryTabPage(tabPages, LibraryTab.Image, false));
        // EXPORT is a scroll form; the chooser pages scroll inside their row.
        BuildExportSection(LibraryTabPage(tabPages, LibraryTab.Export, true));

        // Every tab page is registered in _libraryTabPages before this call, so it can hide all
        // but the selected one. The list and hint refreshes run after their hosts exist.
        ShowLibraryTab(_libraryTab);
        RefreshLoadList();
        RefreshPartsList();
        RefreshPartSaveButton();
        RebuildBands();
        RefreshExportHints();
    }

    /// <summary>
    ///     Put a tab's page into the library. A form page (EXPORT) gets a scroll with
    ///     a centred column held to the library's maximum width, so its field rows
    ///     don't stretch along the whole screen.
    /// </summary>
    private VisualElement LibraryTabPage(VisualElement host, LibraryTab tab, bool form) {
        VisualElement page = new() { name = "map-builder-library-tab" };
        page.style.flexGrow = 1;
        page.style.flexShrink = 1;
        // minHeight 0 lets the page shrink below its content, so the inner scroll gets a bounded
        // height and scrolls instead of overflowing.
        page.style.minHeight = 0;
        page.style.flexDirection = FlexDirection.Column;
        host.Add(page);
        // The page is stored under its tab, so ShowLibraryTab can toggle its display. A second
        // page for the same tab replaces the map entry.
        _libraryTabPages[tab] = page;
        if (!form) {
            page.style.paddingLeft = 40f;
            page.style.paddingRight = 40f;
            page.style.paddingTop = 16f;
            return page;
        }

        ScrollView scroll = new(ScrollViewMode.Vertical);
        scroll.style.flexGrow = 1;
        scroll.style.flexShrink = 1;
        scroll.style.minHeight = 0;
        page.Add(scroll);
        MetaUi.AccentScroll(scroll, new Color(1, 1, 1, 0.06f),
            MetaUi.Fade(Accent, 0.45f), MetaUi.Fade(Accent, 0.75f));

        VisualElement column = new() { name = "map-builder-library-column" };
        column.style.alignSelf = Align.Center;
        column.style.width = Length.Percent(100f);
        column.style.maxWidth = LibraryMaxWidth;
        column.style.paddingLeft = 40f;
        column.style.paddingRight = 40f;
        column.style.paddingTop = 16f;
        column.style.paddingBottom = 48f;
        scroll.contentContainer.Add(column);
        return column;
    }

    /// <summary>Display exactly one library tab's page, hiding the rest.</summary>
    private void ShowLibraryTab(LibraryTab tab) {
        _libraryTab = tab;
        // The tooltip's owner may sit on a page about to be hidden, so the tooltip is dropped on
        // every switch.
        HideTooltip(_tooltipOwner);
        foreach (KeyValuePair<LibraryTab, VisualElement> kv in _libraryTabPages) {
            kv.Value.style.display = kv.Key == tab ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // The title label only exists while the library page is built, so it is skipped otherwise.
        if (_libraryCentreTitle != null) {
            _libraryCentreTitle.text = LibraryTabTitle(tab);
        }

        RefreshLibraryTabs();
    }

    /// <summary>Headline title string for a library tab, e.g. STRUCTURES.</summary>
    private static string LibraryTabTitle(LibraryTab tab) {
        // The first entry matching the tab wins. A tab not listed in LibraryTabKeys gets the
        // generic LIBRARY title.
        foreach ((LibraryTab key, string nav) in LibraryTabKeys) {
            if (key == tab) {
                return nav;
            }
        }

        return Loc.T("gravebuilder.library.title_fallback", "LIBRARY");
    }

    /// <summary>
    ///     (Re)build the library's tab row from LibraryTabKeys, highlighting the
    ///     active tab in the accent colour. Runs on every tab switch.
    /// </summary>
    private void RefreshLibraryTabs() {
        // After CloseLibrary the row reference is null, so a late call does nothing.
        if (_libraryTabRow == null) {
            return;
        }

        _libraryTabRow.Clear();
        foreach ((LibraryTab tab, string nav) in LibraryTabKeys) {
            // Active tab in the accent, the others neutral.
            VisualElement button = CompactActionBtn(nav, () => ShowLibraryTab(tab), true,
                tab == _libraryTab ? Accent : Neutral, 17f, 36f);
            button.style.marginRight = PanelGap;
            // Space above the list rows.
            button.style.marginBottom = 12f;
            _libraryTabRow.Add(button);
        }
    }

    #endregion

    #region Library helpers

    /// <summary>
    ///     Fixed-width list pane (count line, scrollable list and a footer host for
    ///     list actions) beside a flexible detail pane, both created inside @page.
    ///     @summary is the page's count line: handed out empty and filled in by the
    ///     page when its list count is known.
    /// </summary>
    private static ScrollView ListDetailSplit(VisualElement page, out VisualElement listFoot,
        out VisualElement detailHost, out Label summary) {
        VisualElement split = Row();
        split.style.flexGrow = 1;
        split.style.flexShrink = 1;
        split.style.minHeight = 0;
        page.Add(split);

        // Fixed-width list pane: flexShrink 0 keeps it at LibraryListWidth regardless
        // of how many rows the scroll has.
        VisualElement pane = new();
        pane.style.width = LibraryListWidth;
        // flexShrink 0 keeps the list pane at LibraryListWidth. The detail pane takes whatever
        // width is left.
        pane.style.flexShrink = 0;
        pane.style.marginRight = 28f;
        split.Add(pane);

        // The count line starts empty. The page fills it once its list has been counted.
        summary = MetaUi.Text("", MetaUi.Face.Mono, 15f, DimText, 1f, false);
        summary.pickingMode = PickingMode.Ignore;
        summary.style.flexShrink = 0;
        summary.style.alignSelf = Align.FlexEnd;
        summary.style.marginRight = PanelEdge;
        pane.Add(summary);

        ScrollView listScroll = ListScroll();
        pane.Add(listScroll);

        // Footer host outside the scroll: used by actions that belong with the list
        // rather than the selection.
        listFoot = new VisualElement();
        listFoot.style.flexShrink = 0;
        pane.Add(listFoot);

        detailHost = new VisualElement();
        detailHost.style.flexGrow = 1;
        // minWidth 0 lets the detail pane narrow below its content's natural width instead of
        // pushing the list pane off screen.
        detailHost.style.minWidth = 0;
        split.Add(detailHost);

        return listScroll;
    }

    /// <summary>One primary accent button, left-aligned in its host.</summary>
    private static VisualElement ChipBtn(string text, Action onClick, bool enabled = true,
        Color? family = null, bool pulse = false) {
        VisualElement b = MetaUi.Primary(text, onClick, enabled, 14f, pulse,
            family ?? Accent, 20f);
        b.style.alignSelf = Align.FlexStart;
        b.style.marginBottom = 8f;
        return b;
    }

    /// <summary>
    ///     Wrapping row of accent chips: a wide screen shows them in line,
    ///     narrower ones wrap, never overflow.
    /// </summary>
    private static VisualElement ChipRow(params VisualElement[] items) {
        VisualElement row = Row();
        row.style.flexWrap = Wrap.Wrap;
        row.style.alignItems = Align.Center;
        foreach (VisualElement it in items) {
            // Every chip, the last included, gets the right margin, so wrapped lines keep the same
            // spacing.
            it.style.marginRight = PanelGap;
            row.Add(it);
        }

        return row;
    }

    /// <summary>
    ///     Horizontal strip whose children share width equally, with a fixed gap
    ///     between the columns. Items keep grow 1 / basis 0 / min width 0 so
    ///     paths and titles truncate instead of widening the panel.
    /// </summary>
    private static VisualElement FieldRow(params VisualElement[] columns) {
        VisualElement row = Row();
        row.style.alignItems = Align.FlexStart;
        for (int i = 0; i < columns.Length; i++) {
            columns[i].style.flexGrow = 1;
            columns[i].style.flexBasis = 0;
            columns[i].style.minWidth = 0;
            // Only the gaps between columns get a margin. With three columns that is 2 × 24 = 48
            // px, and the rest is split equally because every basis is 0.
            if (i < columns.Length - 1) {
                columns[i].style.marginRight = 24f;
            }

            row.Add(columns[i]);
        }

        return row;
    }

    /// <summary>An accent section label, used to group library lists.</summary>
    private static Label ListHeader(string text, bool first = false) {
        Label header = MetaUi.Eyebrow(text);
        header.style.color = AccentLt;
        // The first header sits close to the top, and later ones get PanelEdge + 2 so the groups
        // separate.
        header.style.marginTop = first ? 6f : PanelEdge + 2f;
        header.style.marginBottom = 6f;
        return header;
    }

    private static ScrollView ListScroll() {
        ScrollView scroll = new(ScrollViewMode.Vertical) {
            style = {
                flexGrow = 1,
                flexShrink = 1,
                minHeight = 0,
                marginBottom = 8f
            }
        };
        MetaUi.AccentScroll(scroll, new Color(1, 1, 1, 0.06f),
            MetaUi.Fade(Accent, 0.45f), MetaUi.Fade(Accent, 0.75f));
        // Rows keep PanelEdge clear on the right edge of the scroll's content.
        scroll.contentContainer.style.paddingRight = PanelEdge;
        return scroll;
    }

    #endregion

    #region Source view

    /// <summary>
    ///     STRUCTURES tab: the intro text, the structure list beside its preview,
    ///     and a refresh button under the list.
    /// </summary>
    private void BuildLoadStructureSection(VisualElement page) {
        page.Add(Paragraph(Loc.T("gravebuilder.structures.intro",
            "Click a structure to preview it on the right; double-click loads it straight away, replacing the current map (can be undone). Your own exports (orange) also fill in the EXPORT tab's form; game structures (grey) reset it.")));

        // _loadDetailHost and _loadSummary are assigned here by out parameters. RefreshLoadDetail
        // below needs the detail host, so it must run after this split.
        ScrollView listScroll = ListDetailSplit(page, out VisualElement foot, out _loadDetailHost, out _loadSummary);
        _loadListHost = listScroll.contentContainer;
        foot.Add(CompactActionBtn(Loc.T("gravebuilder.structures.refresh_list", "REFRESH LIST"), () => {
            // The list is refreshed before the status is built, so the count shown is that of the
            // new _loadEntries.
            RefreshLoadList();
            SetStatus(Loc.F("gravebuilder.structures.status_found", "Found {n} loadable structures.",
                ("n", _loadEntries.Count)), false, true);
        }, true, null, 15f, 28f));
        RefreshLoadDetail();
    }

    #endregion
}
