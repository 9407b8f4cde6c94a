/*
 * Holds the state of a dialog that compares two project versions: the two project paths, a
 * category filter, one toggle per area to compare, a status line, a busy flag and the collection
 * that receives the differences found. Every settable property goes through SetProperty, so bound
 * controls are notified of each change. BuildOptions copies the toggles into a new
 * ProjectCompareOptions for the comparison code. Filling Results and updating StatusText and
 * IsBusy are left to the code that runs the comparison.
 */
using System.Collections.ObjectModel;
using DiagramDesigner.Infrastructure.Compare;
using MVVM_Framework;

namespace DiagramDesigner.ViewModels
{
    internal sealed class CompareVersionsViewModel : ViewModelBase
    {
        /// <summary>
        /// Localized names offered as the result filter. SelectedCategory stores one of these
        /// strings itself rather than an index, so a selection only matches when it equals one of
        /// these resource values exactly.
        /// </summary>
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>
        {
            Languages.Properties.Resources.CompareVersionsAll,
            Languages.Properties.Resources.CompareVersionsCategoryProject,
            Languages.Properties.Resources.CompareVersionsCategoryProjectProperties,
            Languages.Properties.Resources.CompareVersionsCategoryDiagrams,
            Languages.Properties.Resources.CompareVersionsCategoryDiagramVariables,
            Languages.Properties.Resources.CompareVersionsCategoryBlocks,
            Languages.Properties.Resources.CompareVersionsCategoryBlockVersions,
            Languages.Properties.Resources.CompareVersionsCategoryBlockProperties,
            Languages.Properties.Resources.CompareVersionsCategoryConnections,
            Languages.Properties.Resources.CompareVersionsCategoryExternalItems
        };

        /// <summary>
        /// Receives the DiffItem entries of a comparison. This class only exposes the collection
        /// and never fills or clears it itself.
        /// </summary>
        public ObservableCollection<DiffItem> Results { get; } = new ObservableCollection<DiffItem>();

        private string _leftProjectPath = "";
        private string _rightProjectPath = "";
        /// <summary>
        /// Starts on the same resource string as the first entry of Categories, so the initial
        /// selection matches an item of that list.
        /// </summary>
        private string _selectedCategory = Languages.Properties.Resources.CompareVersionsAll;
        /// <summary>
        /// Every comparison toggle starts on, so a comparison run with the defaults covers every
        /// area that has a toggle.
        /// </summary>
        private bool _compareDiagramStructure = true;
        private bool _compareProjectProperties = true;
        private bool _compareDiagramVariables = true;
        private bool _compareBlockStructure = true;
        private bool _compareBlockVersions = true;
        private bool _compareBlockPropertyValues = true;
        private bool _compareConnections = true;
        private bool _compareExternalFilesAndLinks = true;
        /// <summary>
        /// BuildOptions does not copy this flag into ProjectCompareOptions. Any use of it happens
        /// outside the comparison options.
        /// </summary>
        private bool _showDifferencesOnly = true;
        /// <summary>
        /// Off by default, unlike the toggles above. BuildOptions passes it on as
        /// IgnoreEmptyDifferences.
        /// </summary>
        private bool _ignoreEmptyDifferences = false;
        /// <summary>
        /// The prompt shown before any project is chosen. The public setter lets the code running
        /// the comparison replace it with progress or results.
        /// </summary>
        private string _statusText = Languages.Properties.Resources.CompareVersionsSelectProjects;
        private bool _isBusy = false;

        public string LeftProjectPath
        {
            get => _leftProjectPath;
            set => SetProperty(ref _leftProjectPath, value);
        }

        public string RightProjectPath
        {
            get => _rightProjectPath;
            set => SetProperty(ref _rightProjectPath, value);
        }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set => SetProperty(ref _selectedCategory, value);
        }

        public bool CompareDiagramStructure
        {
            get => _compareDiagramStructure;
            set => SetProperty(ref _compareDiagramStructure, value);
        }

        public bool CompareProjectProperties
        {
            get => _compareProjectProperties;
            set => SetProperty(ref _compareProjectProperties, value);
        }

        public bool CompareDiagramVariables
        {
            get => _compareDiagramVariables;
            set => SetProperty(ref _compareDiagramVariables, value);
        }

        public bool CompareBlockStructure
        {
            get => _compareBlockStructure;
            set => SetProperty(ref _compareBlockStructure, value);
        }

        public bool CompareBlockVersions
        {
            get => _compareBlockVersions;
            set => SetProperty(ref _compareBlockVersions, value);
        }

        public bool CompareBlockPropertyValues
        {
            get => _compareBlockPropertyValues;
            set => SetProperty(ref _compareBlockPropertyValues, value);
        }

        public bool CompareConnections
        {
            get => _compareConnections;
            set => SetProperty(ref _compareConnections, value);
        }

        public bool CompareExternalFilesAndLinks
        {
            get => _compareExternalFilesAndLinks;
            set => SetProperty(ref _compareExternalFilesAndLinks, value);
        }

        public bool ShowDifferencesOnly
        {
            get => _showDifferencesOnly;
            set => SetProperty(ref _showDifferencesOnly, value);
        }

        public bool IgnoreEmptyDifferences
        {
            get => _ignoreEmptyDifferences;
            set => SetProperty(ref _ignoreEmptyDifferences, value);
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Takes a snapshot of the current toggle values; the bools are copied, so later changes to
        /// these properties do not reach an options object that was already built. Call it right
        /// before starting a comparison so the run uses the latest toggles.
        /// </summary>
        public ProjectCompareOptions BuildOptions()
        {
            return new ProjectCompareOptions
            {
                CompareDiagramStructure = CompareDiagramStructure,
                CompareProjectProperties = CompareProjectProperties,
                CompareDiagramVariables = CompareDiagramVariables,
                CompareBlockStructure = CompareBlockStructure,
                CompareBlockVersions = CompareBlockVersions,
                CompareBlockPropertyValues = CompareBlockPropertyValues,
                CompareConnections = CompareConnections,
                CompareExternalFilesAndLinks = CompareExternalFilesAndLinks,
                IgnoreEmptyDifferences = IgnoreEmptyDifferences
            };
        }
    }
}
