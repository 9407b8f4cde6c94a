/*
 * Chooses which of several DataTemplates, each assigned from markup, renders a toolbox block. Two
 * container names get the collapse template; otherwise the item's image type picks the template,
 * and anything else falls back to NoImageTemplate.
 */
namespace DiagramDesigner.TemplateSelectors {
    using System.Windows;
    using System.Windows.Controls;
    using DiagramDesigner.Models;
    using ToolboxDesigner.Core;

    public class BlockTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LeftImageTemplate { get; set; }
        public DataTemplate TopImageTemplate { get; set; }
        public DataTemplate NoImageTemplate { get; set; }
        public DataTemplate OnlyImageTemplate { get; set; }
        public DataTemplate CollapseStyleTemplate { get; set; }
        public DataTemplate TopImageDockTemplate { get; set; }
        public DataTemplate TopImageDockSmallTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Items that are not ToolboxItemSettings, including null, skip to the final
            // NoImageTemplate return.
            if (item is ToolboxItemSettings itemSettings)
            {
                // The name checks run before the image-type switch, so these two containers get
                // the collapse layout whatever their ImageType is.
                if(itemSettings.InternalName == "CollapseContainer") return CollapseStyleTemplate;
                if(itemSettings.InternalName == "TryCatchContainer") return CollapseStyleTemplate;

                switch (itemSettings.ImageType)
                {
                    case ImageBlockType.LeftImage: return LeftImageTemplate;
                    case ImageBlockType.TopImage: return TopImageTemplate;
                    case ImageBlockType.OnlyImage: return OnlyImageTemplate;
                    case ImageBlockType.TopImageDock: return TopImageDockTemplate;
                    case ImageBlockType.TopImageDockSmall: return TopImageDockSmallTemplate;

                    // Any ImageType value without its own case here renders with NoImageTemplate.
                    default: return NoImageTemplate;
                }
            }

            return NoImageTemplate;
        }
    }
}
