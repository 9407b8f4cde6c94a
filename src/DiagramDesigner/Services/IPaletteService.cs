/*
 * Contract for the block palette. It looks items up by internal name or clones them, lists all
 * toolboxes, reloads lists and user block files, translates display names, and raises
 * NeedUpdateToolbox.
 */
using System;
using System.Collections.ObjectModel;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Services
{
  public interface IPaletteService
  {
    ToolboxItemSettings CloneItemByInternalName(string internalName);
    ToolboxItemSettings GetItemByInternalName(string internalName);
    ObservableCollection<ToolboxSettings> GetAllToolBoxes();
    void UpdateToolboxList();
    void UpdateMyBlocks(string fileMyBlocks);
    event EventHandler NeedUpdateToolbox;
    /// <summary>
    /// Because the item is passed by ref, an implementation may replace the caller's item, not only
    /// change it.
    /// </summary>
    void CorrectToolbox(ref ToolboxItemSettings toolbox);
    void TranslateToolboxItemSettings(ref ToolboxItemSettings orignItem);
    bool IsOriginalDisplayName(string displayName);
    string GetNamePallete(string internalName);
    string GetFileNamePallete(string internalName);
    bool EnableTranslate { get; set; }
  }
}
