using System.IO;
using System.Windows;
using DiagramDesigner.Functionality;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using ToolboxDesigner.Core;

namespace DiagramDesigner
{
    /// <summary>
    /// Checks a block beyond its expressions: a process container must name a nested diagram that
    /// exists, in the project or beside the diagram that holds the block. A missing one is logged
    /// in red and counted in CountDiagramNotFoundError.
    /// </summary>
    public class ClassBlockVerified
    {
        internal void Verify(DesignerItem designerItem)
        {
            try
            {
                if (!(designerItem.Content is ToolboxItemSettings content)) return;
                if (content.InternalName != "ProcessContainer") return;
                // A name computed by an expression has no fixed file to look for.
                var diagramName = content.GetNestedDiagramName(false);
                if (string.IsNullOrEmpty(diagramName) || diagramName == "{{{IsExpression}}}") return;

                Application.Current.Dispatcher.Invoke(new System.Action(() => VerifyNestedDiagram(designerItem, content, diagramName)));
            }
            catch
            {
            }
        }

        private void VerifyNestedDiagram(DesignerItem designerItem, ToolboxItemSettings content, string diagramName)
        {
            var project = App.MainModel.Project;
            ProjectFileItem holder = null;
            foreach (ProjectFileItem diagram in project.Diagrams)
            {
                if (diagram.Diagram.ThisPath.Name.ToLower() == diagramName.ToLower()) return;
                if (holder == null && diagram.Diagram.FindBlock(designerItem.ID) != null) holder = diagram;
            }
            if (holder == null) return;
            if (File.Exists(Path.Combine(holder.Diagram.ThisPath.DirectoryName, diagramName))) return;

            LogItem logitem = new LogItem();
            logitem.ForegroundColor = System.Windows.Media.Colors.Red;
            logitem.IsBold = true;
            logitem.Text = Languages.Properties.Resources.InDiagramErrors + ": \"" + holder.Diagram.InnerHeader + "\" - \"" + content.DisplayName + "\" - \"" + diagramName + "\"";
            logitem.SetBlock(holder, designerItem);
            App.MainModel.LogViewModel.AddLog(logitem);
            App.MainModel.CountDiagramNotFoundError++;
        }
    }
}
