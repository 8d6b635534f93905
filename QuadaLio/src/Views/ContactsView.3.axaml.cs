/*
 * Builds the contacts page from a single service graph created around one view model, then hands
 * clicks, drops, theme changes and refresh requests on to those services. The collaborators are
 * pulled from the graph before `InitializeComponent`. The cloak-confirm controls declared in the
 * markup are attached to the cloak flow only after it, because those named fields exist only once
 * the markup is loaded. Pointer handlers for the records list are added on the whole control with
 * tunnel routing, so they see wheel, press, move and release events before any child does. A
 * nested static class supplies the row template and the virtualizing items panel used by the
 * contacts list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views
{
    public partial class ContactsView : UserControl
    {
        private readonly ContactsViewModel _viewModel;
        private readonly ContactsListEditor _listEditor;
        private readonly ContactsBulkSyncCoordinator _bulkSyncCoordinator;
        private readonly ContactsBulkSyncUiController _bulkSyncUi;
        private readonly ContactsEditorFlow _editorFlow;
        private readonly ContactsPhoneImportService _phoneImport;
        private readonly ContactsListHost _listHost;
        private readonly IJsonFileService _jsonFileService;
        private readonly ContactsLinkActions _linkActions;
        private readonly ContactsCloakFlow _cloakFlow;
        /// <summary>
        /// Nullable and not readonly. It holds whatever the cloak flow returns when the confirm
        /// overlay controls are attached in the constructor.
        /// </summary>
        private CloakDisableConfirmBinding? _cloakDisableBinding;
        private readonly ContactsLocalSyncFlow _localSyncFlow;
        private readonly ContactsPhoneSyncFlow _phoneSyncFlow;
        private readonly AppModePresenceService _appModePresenceService;
        private readonly PhoneSyncPreflightService _phoneSyncPreflightService;
        private bool _phoneSyncProofActive;
        private readonly ContactsPhoneSyncController _phoneSyncController;
        private readonly ContactsPageView _pageView;
        private readonly ContactsLocalSyncTransferController _localSyncController;
        private readonly ContactsLocalSyncMarkerController _localSyncMarkerController;
        private readonly ContactsLocalFilesSectionPresenter _localFilesPresenter;
        private readonly ContactsKeyInfoSectionPresenter _keyInfoPresenter;
        private readonly ContactsCloakStateSectionPresenter _cloakPresenter;
        private readonly ContactsLocalSyncSectionPresenter _localSyncSectionPresenter;
        private readonly ContactsPhoneSyncSectionPresenter _phoneSyncSectionPresenter;
        private readonly ContactsInteractionController _interactionController;
        private readonly ContactsInteractionFacade _interactionFacade;
        private readonly ContactsPageRefreshController _pageRefreshController;
        private readonly ContactsPageRefreshFacade _pageRefreshFacade;
        private readonly object _contactsWatcherLock = new();
        private Avalonia.Threading.DispatcherTimer? _reloadDebounceTimer;
        private System.Threading.CancellationTokenSource? _registryProbeCts;
        private int _registryProbeRunning;

        /// <summary>
        /// Lets the control be created with no arguments by passing a fresh view model to the main
        /// constructor.
        /// </summary>
        public ContactsView() : this(new ContactsViewModel())
        {
        }

        public ContactsView(ContactsViewModel viewModel)
        {
            // A null argument falls back to a new view model, so every later call can use
            // `_viewModel` without a null check.
            _viewModel = viewModel ?? new ContactsViewModel();
            // Every collaborator comes from this one graph built on the same view model, so they
            // all work against the same view-model instance.
            var services = ContactsGraph.CreateServices(_viewModel);
            _editorFlow = services.EditorFlow;
            _listEditor = services.ListEditor;
            _phoneSyncController = services.PhoneSyncController;
            _cloakFlow = services.CloakFlow;
            _localSyncController = services.LocalSyncController;
            _pageView = services.PageView;
            _localSyncMarkerController = services.LocalSyncMarkerController;
            _phoneSyncFlow = services.PhoneSyncFlow;
            _localFilesPresenter = services.LocalFilesPresenter;
            _keyInfoPresenter = services.KeyInfoPresenter;
            _cloakPresenter = services.CloakPresenter;
            _phoneSyncSectionPresenter = services.PhoneSyncSectionPresenter;
            _localSyncFlow = services.LocalSyncFlow;
            _phoneImport = services.PhoneImport;
            _listHost = services.ListHost;
            _jsonFileService = services.JsonFileService;
            _linkActions = services.LinkActions;
            _bulkSyncCoordinator = services.BulkSyncCoordinator;
            _bulkSyncUi = services.BulkSyncUi;
            _phoneSyncPreflightService = services.PhoneSyncPreflightService;
            _appModePresenceService = services.AppModePresenceService;
            _localSyncSectionPresenter = services.LocalSyncSectionPresenter;
            // This must run before the attach call below. The overlay, panel and buttons passed
            // there are fields created by loading the markup.
            InitializeComponent();
            _cloakDisableBinding = _cloakFlow.AttachCloakDisableConfirmControls(
                ContactsRoot,
                ContactsCloakConfirmOverlay,
                ContactsCloakConfirmPanel,
                ContactsCloakConfirmOkBtn,
                ContactsCloakConfirmCancelBtn);
            _interactionController = services.InteractionController;
            _interactionFacade = services.InteractionFacade;
            _pageRefreshController = services.PageRefreshController;
            _pageRefreshFacade = services.PageRefreshFacade;
            // Bindings in the markup and in the row template resolve against this view model once
            // it is set here.
            DataContext = _viewModel;
            // A drop anywhere inside the control goes to the editor flow, not just drops on a
            // specific child.
            AddHandler(DragDrop.DropEvent, (_, ev) => _editorFlow.HandleDrop(ev));
            // Tunnel routing runs these handlers on the way down, before descendants such as the
            // scroll viewer can mark the events handled.
            AddHandler(PointerWheelChangedEvent, ContactsRecordsListScroll_OnPointerWheelChanged, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            AddHandler(PointerPressedEvent, ContactsRecordsListScroll_OnPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            AddHandler(PointerMovedEvent, ContactsRecordsListScroll_OnPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            AddHandler(PointerReleasedEvent, ContactsRecordsListScroll_OnPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// These one-line handlers keep the names the markup refers to and forward the calls to the
        /// service that owns the behaviour.
        /// </summary>
        private void OpenKeyFolder_Click(object sender, Avalonia.Interactivity.RoutingEventArgs e) => _phoneSyncController.OpenKeyFolder_Click(sender, e);
        private void ConfirmCloakDisableSync_Click(object? sender, Avalonia.Interactivity.RoutingEventArgs e) => _cloakFlow.ConfirmCloakDisableSync_Click(sender, e);
        private void ShowCloakDisableConfirm() => _cloakFlow.ShowConfirm();
        private void HideCloakDisableConfirm() => _cloakFlow.HideConfirm();

        /// <summary>
        /// The view model receives the theme first. The list-specific resources are then applied
        /// from the same theme.
        /// </summary>
        public void UpdateTheme(ThemeDefinition theme)
        {
            _viewModel.ApplyTheme(theme);
            ApplyUniformListThemeResources(theme);
        }

        /// <summary>
        /// Delegates to the page refresh controller's post-editor-action step. That step is named
        /// for also capturing the contacts again.
        /// </summary>
        public void RefreshEditorStateForCurrentLanguage() { _pageRefreshController.AfterEditorActionAndCaptureContacts(); }
        public void CloseOpenDialogs() => _interactionController.CloseOpenDialogs();
        /// <summary>
        /// Starts as true, so the page counts as active from construction.
        /// </summary>
        private bool _pageActive = true;

        private static class ContactsListTemplates
        {
            /// <summary>
            /// The data item argument is ignored and a new row is built for each item. Its bindings
            /// then resolve against the row's data context, which is that item.
            /// </summary>
            public static FuncDataTemplate<object> ContactRowTemplate { get; } =
                new FuncDataTemplate<object>((_, _) => BuildContactRow());

            /// <summary>
            /// Supplies the panel the records list uses to lay out its items.
            /// </summary>
            public static FuncTemplate<Panel?> RecordsItemsPanelTemplate { get; } =
                new FuncTemplate<Panel?>(BuildRecordsItemsPanel);

            /// <summary>
            /// Each row is a padded border with a one-pixel bottom line, holding a two-row grid
            /// with the name above the count text.
            /// </summary>
            public static Control BuildContactRow()
            {
                var row = new Border
                {
                    Padding = new Thickness(10, 10, 10, 10),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                row.Classes.Add("contact-row");
                // The background comes from the item's `BackgroundBrush` property, so each
                // contact's row can carry its own brush.
                row.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush"));
                // A dynamic resource follows theme switches. The divider colour updates without
                // rebuilding the rows.
                row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));

                var grid = new Grid
                {
                    RowDefinitions = new RowDefinitions("19,16")
                };

                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The name text sits in grid row 0 by default, since no row is set on it.
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
                nameText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight19"));
                nameText.Bind(TextBlock.ForegroundProperty, new Binding("TitleBrush"));
                grid.Children.Add(nameText);

                var countText = new TextBlock();
                // The count text goes in the second, 16-pixel row, under the name.
                Grid.SetRow(countText, 1);
                countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
                countText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
                countText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight16"));
                countText.Bind(TextBlock.ForegroundProperty, new Binding("MetaBrush"));
                grid.Children.Add(countText);

                row.Child = grid;
                return row;
            }

            public static Panel BuildRecordsItemsPanel()
            {
                // A virtualizing panel realizes only rows near the viewport rather than one
                // control per contact. `CacheLength` sets how much extra is kept realized around
                // the visible area.
                return new VirtualizingStackPanel
                {
                    CacheLength = 1.25
                };
            }
        }
    }
}
