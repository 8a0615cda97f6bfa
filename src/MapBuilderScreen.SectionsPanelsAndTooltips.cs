/*
 * Builds the map builder's saved-parts and contract-export sections, its three floating panels,
 * and one shared tooltip overlay. In the export section, each field edit stores its text and
 * reruns RefreshExportHints, which writes a checked, coloured hint under the ID, name and money
 * fields. Panels() defines the panels and BuildPanel creates each one. TogglePanel and ClosePanel
 * flip `_panelOpen`, redraw the panel's key button and call LayoutPanels, which places each panel
 * under its key. Tooltips share one label on `_tipStage`, and `_tooltipOwner` holds the single
 * element that currently owns it; BuildTooltip must run first, or Show and Place return early.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine; using UnityEngine.UIElements; using GraveyardOrbit.UI; using GraveyardOrbit; namespace GraveBuilder{internal sealed partial class MapBuilderScreen: MonoBehaviour,IHexCanvasHost{
/// <summary>
/// Draws a two-segment toggle. The segment whose `forValue` equals `value` gets the accent top
/// border, and clicking a segment calls `set` with that segment's bool. Nothing here repaints the
/// switch after a click, so the highlight only changes when the caller rebuilds it. When disabled,
/// the row is faded to 0.4, the text is dimmed, and no hover or click callbacks are registered.
/// </summary>
private VisualElement SegmentSwitch(string caption,string left,string right,bool value,Action<bool> set,bool enabled,float width,string tooltip){VisualElement row=Row();row.style.alignItems=Align.Center;row.style.marginRight=34f;row.style.marginBottom=8f;if(!enabled) row.style.opacity=0.4f;Label lbl=MetaUi.Text(caption,MetaUi.Face.Mono,15f,BodyText,3f,false);lbl.pickingMode=PickingMode.Ignore;lbl.style.marginRight=PanelEdge;row.Add(lbl);VisualElement track=Row();track.style.width=width;track.style.height=42f;track.style.flexShrink=0;track.style.paddingLeft=5f;track.style.paddingRight=5f;track.style.paddingTop=5f;track.style.paddingBottom=5f;var outline=new SlabFrame{Notch=PanelGap,Stroke=2f,StrokeColor=MetaUi.Fade(Accent,0.45f),FillColor=SwitchControl}.Behind(track);track.Add(Segment(left,false));track.Add(Segment(right,true));if(enabled){track.RegisterCallback<PointerEnterEvent>(e=>outline.backgroundColor=MetaUi.Fade(Accent,0.12f));track.RegisterCallback<PointerLeaveEvent>(e=>outline.backgroundColor=Color.clear);}row.Add(track);return AttachTooltip(row,tooltip);VisualElement Segment(string g,bool forValue){bool show=forValue==value;var e=MetaUi.Text(g,MetaUi.Face.Mono,17f,show?(enabled?MetaUi.Ink:MetaUi.Dim):MetaUi.Fade(MetaUi.Dim,0.5f),0.5f,false);e.style.flexGrow=1;e.style.paddingLeft=10f;e.style.paddingRight=10f;e.style.paddingTop=2f;e.style.paddingBottom=5f;e.style.borderTopWidth=show?3f:0f;e.style.borderTopColor=show&&enabled?Accent:Color.clear;if(enabled)e.RegisterCallback<ClickEvent>(_=>set(forValue));return e;}}
/// <summary>
/// Stores the mode, then refreshes the option controls before the preview, so the preview is drawn
/// with the options already updated.
/// </summary>
private void SetImageLuminance(bool luminance){_imageLuminance=luminance;RefreshImageOptions();RefreshImagePreview();}
/// <summary>
/// Strips spaces and surrounding quotes from a pasted path, so `  "C:\maps\a.png" ` becomes
/// `C:\maps\a.png`. The dialog starts in that file's folder only when the file exists. A null
/// result (cancel) leaves everything unchanged. SetValueWithoutNotify keeps the field's change
/// callback from firing, so the preview is refreshed here instead.
/// </summary>
private void BrowseImage(){var typed=(_imagePathText??"").Trim().Trim('"').Trim();var picked=Win32OpenFileDialog.PickImage(typed.Length>0&&File.Exists(typed)?Path.GetDirectoryName(typed):null);if(picked==null)return;_imagePathText=picked;_imagePathField?.SetValueWithoutNotify(picked);RefreshImagePreview();}
private void BuildLoadPartSection(VisualElement page){
page.Add(Paragraph(Loc.T("gravebuilder.parts.intro","Saved clipboards (made with COPY/CUT in TOOLS), kept between sessions. Click a part to see it on the right; double-click puts it in the clipboard and takes you back to the map, ready to PASTE. Save the current clipboard as a new part under the list.")));
// The parts list is hosted in the split's content container rather than `listBody`; `listBody`
// receives only the controls added below.
VisualElement listBody,detailBody;var split=ListDetailSplit(page,out listBody,out detailBody,out _partsSummary);_partsListHost=split.contentContainer;_partDetailHost=detailBody;
// Rescans the parts, then reports the count with singular or plural wording, and appends a
// skipped-file note only when `_partsSkipped` is above 0. With 3 parts and 1 skipped, the status
// reads "Found 3 saved parts (1 unreadable file skipped, see the log)."
listBody.Add(CompactActionBtn(Loc.T("gravebuilder.parts.refresh_list","REFRESH LIST"),()=>{RefreshPartsList();string skippedNote=_partsSkipped>0?(_partsSkipped==1?Loc.F("gravebuilder.parts.status_found_skipped_one"," ({n} unreadable file skipped, see the log)",("n",_partsSkipped)):Loc.F("gravebuilder.parts.status_found_skipped_other"," ({n} unreadable files skipped, see the log)",("n",_partsSkipped))):"";SetStatus(_partEntries.Count==1?Loc.F("gravebuilder.parts.status_found_one","Found {n} saved part{skipped}.",("n",_partEntries.Count),("skipped",skippedNote)):Loc.F("gravebuilder.parts.status_found_other","Found {n} saved parts{skipped}.",("n",_partEntries.Count),("skipped",skippedNote)));}));
listBody.Add(ListHeader(Loc.T("gravebuilder.parts.save_header","SAVE THE CLIPBOARD AS A PART")));
VisualElement partField=Field(Loc.T("gravebuilder.parts.name_label","Part name"),_partNameText,v=>_partNameText=v,out _partNameField);
AttachTooltip(partField,Loc.T("gravebuilder.parts.name_tooltip","Also becomes the file name (lowercased, other characters turned into _). Saving under a name that already exists overwrites that part."));
listBody.Add(partField);
// Starts empty and is kept in a field so its contents can be replaced without rebuilding the
// section.
_partSaveHost=new VisualElement();
listBody.Add(_partSaveHost);
// Runs last because it needs `_partDetailHost` and `_partSaveHost`, which are assigned above.
RefreshPartDetail();
}
private void BuildExportSection(VisualElement body){
body.Add(Paragraph(Loc.T("gravebuilder.export.intro","Saves this map as a contract in content/structures/, live in the game's Contracts list straight away (no RELOAD MODS click needed) — unlike the quick, private test on the MAP panel's SAVE AS SANDBOX OVERRIDE, this publishes a real, selectable contract.")));
body.Add(ListHeader(Loc.T("gravebuilder.export.details_header","CONTRACT DETAILS"),first:true));
// Every change handler in this section stores the new text and reruns RefreshExportHints, so all
// three hints stay current together.
VisualElement idField=Field(Loc.T("gravebuilder.export.id_label","Contract ID"),_idText,v=>{_idText=v;RefreshExportHints();},out _idField);
AttachTooltip(idField,Loc.T("gravebuilder.export.id_tooltip","The contract's internal name, and its file name. Lowercase letters, digits and _ only. Exporting with one of your own export's IDs overwrites it."));_idHint=FieldHint();
var idStack=new VisualElement();idStack.Add(idField);idStack.Add(_idHint);
VisualElement nameField=Field(Loc.T("gravebuilder.export.name_label","Display name"),_nameText,v=>{_nameText=v;RefreshExportHints();},out _nameField);
AttachTooltip(nameField,Loc.T("gravebuilder.export.name_tooltip","The name shown in the game's Contracts list. Leave it blank to use the ID."));_nameHint=FieldHint();
var nameStack=new VisualElement();nameStack.Add(nameField);nameStack.Add(_nameHint);
// Puts the ID and name stacks side by side, each with its hint directly beneath its field.
body.Add(FieldRow(idStack,nameStack));
VisualElement moneyField=Field(Loc.T("gravebuilder.export.money_label","Starting money"),_moneyText,v=>{_moneyText=v;RefreshExportHints();},out _moneyField);moneyField.style.maxWidth=560f;
AttachTooltip(moneyField,Loc.T("gravebuilder.export.money_tooltip","How much money the player starts this contract with. A whole number, 0 or more."));
body.Add(moneyField);_moneyHint=FieldHint();body.Add(_moneyHint);
body.Add(ListHeader(Loc.T("gravebuilder.export.stages_header","COLOUR PROGRESSION")));
body.Add(Paragraph(Loc.T("gravebuilder.export.stages_intro","One stage per substrate colour — these are the colours you already painted in PALETTE. Each stage's tiles are every cell painted that colour; a colour with nothing painted yet will say so below. Stage 1 unlocks first; each later stage stays sealed until the one before it is cleared. Hover a field for what it does.")));
_bandHost=new VisualElement();body.Add(_bandHost);
// New bands are appended at the end of `_bands`, and RebuildBands redraws `_bandHost` from that
// list.
body.Add(AttachTooltip(CompactActionBtn(Loc.T("gravebuilder.export.add_stage","ADD STAGE"),()=>{_bands.Add(DefaultBand());RebuildBands();}),Loc.T("gravebuilder.export.add_stage_tooltip","Adds another stage at the end (it unlocks after all the others).")));
body.Add(CompactActionBtn(Loc.T("gravebuilder.export.export_button","EXPORT AS STRUCTURE"),ExportStructure,true,null,18f,44f));
}
// The small line under a text field: requirement/validation first, the consequence second.
private static Label FieldHint(){var l=MetaUi.Text("",MetaUi.Face.Serif,15f,DimText,0.5f,true);l.style.marginLeft=230f;l.style.marginTop=-4f;l.style.marginBottom=6f;PadWrappedTracking(l,0.5f);return l;}
/// <summary>
/// Does nothing if the hint label doesn't exist yet, so it is safe to call before the section is
/// built.
/// </summary>
private static void SetHint(Label hint,string text,Color colour){if(hint==null)return;hint.text=text;hint.style.color=colour;}
/// <summary>
/// Validates the ID on its lowercased form, so capitals are accepted and folded. The checks run in
/// order, and the first failure wins: empty, then a character outside IdPattern, then a `_cells`
/// ending. Only an ID that passes all three is checked for clashes.
/// </summary>
private void RefreshExportHints(){var idRaw=(_idText??"").Trim();var id=idRaw.ToLowerInvariant();
if(idRaw.Length==0) SetHint(_idHint,Loc.T("gravebuilder.export.id_hint_required","Required: lowercase letters, digits and _ only (e.g. my_map_1)."),MetaUi.Crimson);
else if(!IdPattern.IsMatch(id)) SetHint(_idHint,Loc.T("gravebuilder.export.id_hint_invalid","Only letters a-z, digits 0-9 and _ are allowed: no spaces, dashes or other symbols."),MetaUi.Crimson);
else if(id.EndsWith("_cells",System.StringComparison.Ordinal)) SetHint(_idHint,Loc.T("gravebuilder.export.id_hint_cells_suffix","Can't end in _cells: that ending is kept for cells files."),MetaUi.Crimson);
else{string fold=idRaw!=id?Loc.F("gravebuilder.export.id_hint_lowercase","Saved in lowercase as '{id}'. ",("id",id)):"";var clash=_loadEntries.FirstOrDefault(e=>!e.Local&&e.Id==id);bool overwrite=false;try{overwrite=File.Exists(Path.Combine(StructuresDir(),id+".json"));}catch{}
// A clash with a non-local structure is reported before an overwrite of the user's own file,
// because the export would be skipped rather than replace anything.
if(clash!=null) SetHint(_idHint,Loc.F("gravebuilder.export.id_hint_game_clash","{lower}The game structure '{label}' already uses this ID, so the framework will skip your export. Pick another ID.",("lower",fold),("label",clash.Label)),WarnText);
else if(overwrite) SetHint(_idHint,Loc.F("gravebuilder.export.id_hint_overwrite","{lower}Exporting overwrites your existing export '{id}'.",("lower",fold),("id",id)),WarnText);
else SetHint(_idHint,Loc.F("gravebuilder.export.id_hint_writes","{lower}Writes {id}.json and {id}_cells.json.",("lower",fold),("id",id)),DimText);}
// A blank name quotes the ID back only when the lowercased ID matches IdPattern; otherwise it
// gives the generic wording. A non-blank name is shown uppercased.
var name=(_nameText??"").Trim();SetHint(_nameHint,name.Length==0?(IdPattern.IsMatch(id)?Loc.F("gravebuilder.export.name_hint_blank_id","Blank: the ID '{id}' is used as the name.",("id",id)):Loc.T("gravebuilder.export.name_hint_blank","Blank: the ID is used as the name.")):Loc.F("gravebuilder.export.name_hint_shown","Shown in the Contracts list as {name}.",("name",name.ToUpperInvariant())),DimText);
// Accepts only input that int.TryParse reads and that is 0 or more after trimming. So " 250 "
// gives 250, while "1,000" and "-5" get the crimson hint.
if(!int.TryParse((_moneyText??"").Trim(),out var money)||money<0)SetHint(_moneyHint,Loc.T("gravebuilder.export.money_hint_invalid","Must be a whole number, 0 or more (digits only, no commas)."),MetaUi.Crimson);
else SetHint(_moneyHint,Loc.F("gravebuilder.export.money_hint","The player starts with {money}.",("money",money)),DimText);}
// ---- floating panels ----
private List<PanelDef> Panels()=>new List<PanelDef>{
new PanelDef{Id=PanelPalette,Label=Loc.T("gravebuilder.panels.palette","PALETTE"),Width=480f,Build=BuildPalette},
new PanelDef{Id=PanelTools,Label=Loc.T("gravebuilder.panels.tools","TOOLS"),Width=620f,Build=BuildTools},
new PanelDef{Id=PanelMap,Label=Loc.T("gravebuilder.panels.map","MAP"),Width=640f,AnchorRight=true,Build=BuildMap}};
/// <summary>
/// A panel with no entry in `_panelOpen` counts as closed.
/// </summary>
private static bool IsPanelOpen(string id)=>_panelOpen.TryGetValue(id,out var o)&&o;
/// <summary>
/// The starting `left` and `top` are placeholders that LayoutPanels overwrites once the stage has a
/// size. Visibility comes from the remembered open state.
/// </summary>
private VisualElement BuildPanel(PanelDef def){var p=MetaUi.Panel(Accent,18f,false,16f);p.name="map-builder-panel-"+def.Id;p.pickingMode=PickingMode.Position;p.style.position=Position.Absolute;p.style.width=def.Width;p.style.left=PanelEdge;p.style.top=80f;p.style.flexDirection=FlexDirection.Column;p.style.display=IsPanelOpen(def.Id)?DisplayStyle.Flex:DisplayStyle.None;
// One vertical scroll inside the box.
var sv=new ScrollView(ScrollViewMode.Vertical);sv.style.flexGrow=0f;sv.style.flexShrink=1f;sv.style.minHeight=0f;p.Add(sv);MetaUi.AccentScroll(sv,new Color(1f,1f,1f,0.06f),MetaUi.Fade(Accent,0.45f),MetaUi.Fade(Accent,0.75f));var c=sv.contentContainer;c.style.paddingRight=PanelEdge;def.Build(c);return p;}
/// <summary>
/// Rebuilds the key button from scratch. An open panel's key is drawn in accent and active, and a
/// closed one in neutral.
/// </summary>
private void RefreshPanelKey(string id){if(!_panelKeyHosts.TryGetValue(id,out var host))return;var def=_panelDefs.FirstOrDefault(d=>d.Id==id);if(def==null)return;host.Clear();
var open=IsPanelOpen(id);
var btn=ActionBtn(def.Label,()=>TogglePanel(id),true,open?Accent:Neutral,open);
btn.style.alignSelf=Align.FlexStart;btn.style.marginBottom=0f;host.Add(btn);
}
/// <summary>
/// Brings a panel to the front only when it opens, so it draws above the others. The layout reruns
/// because the open state decides where later panels go.
/// </summary>
private void TogglePanel(string id){bool open=!IsPanelOpen(id);_panelOpen[id]=open;if(_panels.TryGetValue(id,out var p)){p.style.display=open?DisplayStyle.Flex:DisplayStyle.None;if(open)p.BringToFront();}RefreshPanelKey(id);LayoutPanels();}
/// <summary>
/// Does nothing if the panel is already closed. It does not bring anything to the front.
/// </summary>
private void ClosePanel(string id){if(!IsPanelOpen(id))return;_panelOpen[id]=false;if(_panels.TryGetValue(id,out var p))p.style.display=DisplayStyle.None;RefreshPanelKey(id);LayoutPanels();}
/// <summary>
/// Returns until the stage has been laid out, because a zero-size stage would give meaningless
/// clamps.
/// </summary>
private void LayoutPanels(){if(_stage==null)return;float stageW=_stage.contentRect.width,stageH=_stage.contentRect.height;if(stageW<1f||stageH<1f)return;
// Each panel sits `PanelGap` below its key, with the key rect converted to stage coordinates. A
// right-anchored panel lines its right edge up with the key's right edge. Any other panel starts
// at the further right of its key and `nextLeft`, and only open ones push `nextLeft` on. So if
// PALETTE (480) is open, TOOLS starts at least 480 + PanelGap to the right of PALETTE's left edge.
// The clamp keeps panels inside the stage, and `maxHeight` never drops below 80.
float nextLeft=PanelEdge;foreach(var def in _panelDefs){if(!_panels.TryGetValue(def.Id,out var panel)||!_panelKeyHosts.TryGetValue(def.Id,out var key))continue;var kr=key.ChangeCoordinatesTo(_stage,new Rect(Vector2.zero,key.layout.size));float width=def.Width;float left=def.AnchorRight?kr.xMax-width:Mathf.Max(kr.xMin,nextLeft);left=Mathf.Clamp(left,PanelEdge,Mathf.Max(PanelEdge,stageW-width-PanelEdge));float top=kr.yMax+PanelGap;panel.style.left=left;panel.style.top=top;panel.style.maxHeight=Mathf.Max(80f,stageH-top-PanelEdge);if(!def.AnchorRight&&IsPanelOpen(def.Id))nextLeft=left+width+PanelGap;}}
/// <summary>
/// Recurses through every descendant, since setting picking on the parent alone does not affect its
/// children.
/// </summary>
private static void IgnorePicking(VisualElement e){e.pickingMode=PickingMode.Ignore;foreach(VisualElement c in e.Children())IgnorePicking(c);}
// ---- tooltips: absolute-layer overlay positioned in panel coords ----
private void BuildTooltip(){_tooltip=MetaUi.Panel(Accent,PanelGap,false,PanelGap);_tooltip.name="map-builder-tooltip";_tooltip.style.position=Position.Absolute;_tooltip.style.maxWidth=TooltipMaxWidth;_tooltip.style.display=DisplayStyle.None;
_tooltipText=MetaUi.Text("",MetaUi.Face.Serif,17f,MetaUi.Ink,0f,true);_tooltip.Add(_tooltipText);
// With picking ignored, the overlay lets pointer events pass through to the elements beneath it.
IgnorePicking(_tooltip);_tipStage.Add(_tooltip);_tooltipOwner=null;}
private VisualElement AttachTooltip(VisualElement target,string text){
// A null target or empty text returns the target unchanged, with no callbacks registered.
if(target==null||string.IsNullOrEmpty(text))return target;
target.RegisterCallback<PointerEnterEvent>(e=>ShowTooltip(target,text,e.position));
// Moves the tooltip only while this element owns it, so move events from an element that lost
// ownership are ignored.
target.RegisterCallback<PointerMoveEvent>(e=>{if(ReferenceEquals(_tooltipOwner,target))PlaceTooltip(e.position);});
target.RegisterCallback<PointerLeaveEvent>(_=>HideTooltip(target));
// Hides the tooltip when its owner is removed from the panel, which would otherwise leave it
// showing with no leave event.
target.RegisterCallback<DetachFromPanelEvent>(_=>HideTooltip(target));
return target;}
/// <summary>
/// Taking ownership replaces any previous owner. BringToFront keeps the tooltip above panels opened
/// since it was built.
/// </summary>
private void ShowTooltip(VisualElement owner,string text,Vector2 panelPos){if(_tooltip==null||_tipStage==null)return;_tooltipOwner=owner;_tooltipText.text=text;_tooltip.style.display=DisplayStyle.Flex;_tooltip.BringToFront();PlaceTooltip(panelPos);}
/// <summary>
/// Before the tooltip's first layout its height reads as 0, so 60 stands in for it. The height
/// drives only the vertical flip; the horizontal flip checks against TooltipMaxWidth, not the
/// real width.
/// </summary>
private void PlaceTooltip(Vector2 panelPos){if(_tooltip==null||_tipStage==null)return;var local=_tipStage.WorldToLocal(panelPos);float stageW=_tipStage.contentRect.width,stageH=_tipStage.contentRect.height;float tooltipHeight=_tooltip.layout.height>1f?_tooltip.layout.height:60f;
// Near the right edge, the tooltip switches from `left` to `right` anchoring and clears the other
// property. With a stage width of 1000 and the pointer at x 900, `right` becomes 109, so the
// tooltip ends 9 px left of the pointer.
if(local.x+TooltipOffset+TooltipMaxWidth>stageW-PanelEdge){_tooltip.style.left=StyleKeyword.Null;_tooltip.style.right=Mathf.Max(PanelEdge,stageW-local.x+9f);}else{_tooltip.style.right=StyleKeyword.Null;_tooltip.style.left=Mathf.Max(PanelEdge,local.x+TooltipOffset);} 
// Applies the same flip vertically: near the bottom, the tooltip is anchored by `bottom` so it
// sits above the pointer.
if(local.y+TooltipOffset+tooltipHeight>stageH-PanelEdge){_tooltip.style.top=StyleKeyword.Null;_tooltip.style.bottom=Mathf.Max(PanelEdge,stageH-local.y+9f);}else{_tooltip.style.bottom=StyleKeyword.Null;_tooltip.style.top=Mathf.Max(PanelEdge,local.y+TooltipOffset);} }
/// <summary>
/// Hides only when the caller is the current owner, so a late leave from the previous element can't
/// hide a tooltip that another element now shows.
/// </summary>
private void HideTooltip(VisualElement owner){if(!ReferenceEquals(_tooltipOwner,owner))return;_tooltipOwner=null;if(_tooltip!=null)_tooltip.style.display=DisplayStyle.None;}
private VisualElement ResetViewBtn()=>AttachTooltip(ActionBtn(Loc.T("gravebuilder.screen.reset_view","RESET VIEW"),delegate{_canvas.ResetView();SetStatus(Loc.T("gravebuilder.status.view_reset","View reset (zoom 1x, no pan)."));},true,null,false),Loc.T("gravebuilder.screen.reset_view_tooltip","Back to zoom 1x, centred. Mouse wheel zooms towards the cursor; middle-drag pans."));
}}
