// Stand-in for the MahApps.Metro.IconPacks library: only the members this program uses.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    /// <summary>
    /// An icon of one pack, chosen by its kind. The path art of the packs is not here, so every
    /// icon draws nothing: <see cref="Data"/> is an empty path.
    /// </summary>
    public abstract class PackIconBase<TKind> : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register("Kind", typeof(TKind), typeof(PackIconBase<TKind>), new PropertyMetadata(default(TKind)));

        /// <summary>
        /// The icon of the pack that this control shows.
        /// </summary>
        public TKind Kind
        {
            get { return (TKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        /// <summary>
        /// The path markup of the icon (a blank placeholder).
        /// </summary>
        public string Data
        {
            get { return "M0,0"; }
        }
    }

    public enum PackIconEntypoKind { }
    public enum PackIconFontAwesomeKind { }
    public enum PackIconMaterialKind { }
    public enum PackIconMaterialLightKind { }
    public enum PackIconModernKind { }
    public enum PackIconOcticonsKind { }

    public class PackIconEntypo : PackIconBase<PackIconEntypoKind> { }
    public class PackIconFontAwesome : PackIconBase<PackIconFontAwesomeKind> { }
    public class PackIconMaterial : PackIconBase<PackIconMaterialKind> { }
    public class PackIconMaterialLight : PackIconBase<PackIconMaterialLightKind> { }
    public class PackIconModern : PackIconBase<PackIconModernKind> { }
    public class PackIconOcticons : PackIconBase<PackIconOcticonsKind> { }
}
