/*
 * Builds the visual tree of a finished-upload history row in code rather than markup. Styles and
 * converters go into the control's own resources, and then one helper per column fills a bordered
 * five-column grid. Each column binds to the row's data context, whose properties and commands
 * drive the text, the visibility and the clicks. Hovering the row flips the content border's Tag
 * between "False" and "True". ElementName bindings to that border then swap the applied-action
 * badges and a menu icon for a panel of action buttons. Colors, fonts and icons come from
 * LookupResource, which throws when a key is missing.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using IxraRia.Application.Services;
using IxraRia.Presentation.Controls.Buttons;
using IxraRia.Presentation.Controls.Icons;
using IxraRia.Presentation.Converters;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using Lang = IxraRia.Presentation.Assets.Lang.Resources;

namespace IxraRia.Presentation.Views.UploadsHistory
{
    public partial class FinishedUploadRow : UploadRowControl
    {
        /// <summary>
        /// ElementName bindings and the hover selector in CreateAppliedActionsColumn find the
        /// content border by this name. Its Selectable styles keep Tag at the text "False", and at
        /// "True" while the pointer is over it. A binding to Tag therefore shows an element only on
        /// hover, and a binding to "!Tag" hides it then.
        /// </summary>
        private const string ContentBorderName = "FinishedUploadContentBorder";

        /// <summary>
        /// Each entry yields a badge style and a badge-text style keyed on one extra class. For
        /// "Success" the selector is Border.AppliedActionBadge.StatusSuccess, with brushes
        /// AppliedActionBadgeSuccessBackground and AppliedActionBadgeSuccessBorderBrush, and the
        /// text uses AppliedActionBadgeTextSuccessForeground. Every such key must exist, or
        /// LookupResource throws during construction.
        /// </summary>
        private static readonly string[] BadgeStatuses = { "Pending", "Success", "Danger", "Info", "Warning" };

        /// <summary>
        /// Order matters here. Converters are added to Resources before CreateSelfBinding looks
        /// them up, the content border is registered before the column builders bind to it by name,
        /// and Complete runs last. The star columns split spare width 100:10:1 within their limits.
        /// With 600 px to share, column 1 would get about 540 and stop at 200, column 2 about 364
        /// of the remaining 400 and stop at 240, leaving about 160 for column 3.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Resources.Add("EnumToBoolConverter", new EnumToBoolConverter());
            Resources.Add("FileIconAutomationIdConverter", new FileIconAutomationIdConverter());
            Resources.Add("FolderAccessAutomationIdConverter", new FolderAccessAutomationIdConverter());

            Styles.Add(CreateLinkButtonStyle("OpenLocationButtonStyle", "TextTertiary", true, "OpenLocationButtonChrome", CreateOpenLocationButtonChrome));
            Styles.Add(CreateLinkButtonStyle("OpenFileButtonStyle", "TextPrimary", false, "OpenFileButtonChrome", CreateOpenFileButtonChrome));

            var badgeStyle = new Style(x => x.OfType<Border>().Class("AppliedActionBadge"));
            badgeStyle.Setters.Add(new Setter(Border.BackgroundProperty, LookupResource("AppliedActionBadgeBackground")));
            badgeStyle.Setters.Add(new Setter(Border.BorderBrushProperty, LookupResource("AppliedActionBadgeBorderBrush")));
            badgeStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
            badgeStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8)));
            badgeStyle.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(6, 2, 6, 2)));
            badgeStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 4)));
            Styles.Add(badgeStyle);

            foreach (var status in BadgeStatuses)
            {
                var statusStyle = new Style(x => x.OfType<Border>().Class("AppliedActionBadge").Class("Status" + status));
                statusStyle.Setters.Add(new Setter(Border.BackgroundProperty, LookupResource("AppliedActionBadge" + status + "Background")));
                statusStyle.Setters.Add(new Setter(Border.BorderBrushProperty, LookupResource("AppliedActionBadge" + status + "BorderBrush")));
                Styles.Add(statusStyle);
            }

            var badgeTextStyle = new Style(x => x.OfType<TextBlock>().Class("AppliedActionText"));
            badgeTextStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
            badgeTextStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, LookupResource("InterFont")));
            badgeTextStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Normal));
            badgeTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, LookupResource("AppliedActionBadgeTextForeground")));
            Styles.Add(badgeTextStyle);

            foreach (var status in BadgeStatuses)
            {
                var statusTextStyle = new Style(x => x.OfType<TextBlock>().Class("AppliedActionText").Class("Status" + status));
                statusTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, LookupResource("AppliedActionBadgeText" + status + "Foreground")));
                Styles.Add(statusTextStyle);
            }

            var locationNameStyle = new Style(x => x.OfType<TextBlock>().Class("LocationNameText"));
            locationNameStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, LookupResource("TextTertiary")));
            locationNameStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, LookupResource("InterFont")));
            locationNameStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
            locationNameStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(0)));
            locationNameStyle.Setters.Add(new Setter(ToolTip.ShowOnDisabledProperty, true));
            locationNameStyle.Setters.Add(new Setter(ToolTip.ShowDelayProperty, 1500));
            Styles.Add(locationNameStyle);

            var contentBorder = new Border
            {
                Name = ContentBorderName,
                Background = Brushes.Transparent,
                Padding = new Thickness(4, 8, 4, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Content = contentBorder;
            Register(nameScope, contentBorder);
            AutomationProperties.SetAutomationId(contentBorder, "uploadItemRow");
            contentBorder.Classes.Add("Selectable");
            contentBorder.BorderBrush = LookupResource("BgControls") as IBrush;

            var selectableStyle = new Style(x => x.OfType<Border>().Class("Selectable"));
            selectableStyle.Setters.Add(new Setter(Control.TagProperty, "False"));
            contentBorder.Styles.Add(selectableStyle);
            var selectableHoverStyle = new Style(x => x.OfType<Border>().Class("Selectable").Class(":pointerover"));
            selectableHoverStyle.Setters.Add(new Setter(Control.TagProperty, "True"));
            contentBorder.Styles.Add(selectableHoverStyle);

            var uploadItemGrid = new Grid { Name = "uploadItem" };
            contentBorder.Child = uploadItemGrid;
            Register(nameScope, uploadItemGrid);
            uploadItemGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            uploadItemGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100, GridUnitType.Star)) { MinWidth = 120, MaxWidth = 200 });
            uploadItemGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10, GridUnitType.Star)) { MinWidth = 120, MaxWidth = 240 });
            uploadItemGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            uploadItemGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var fileTypeIcon = new FileTypeIcon { VerticalAlignment = VerticalAlignment.Center };
            uploadItemGrid.Children.Add(fileTypeIcon);
            fileTypeIcon.Bind(FileTypeIcon.FileExtensionProperty, new Binding("FileType"));
            fileTypeIcon.Bind(InputElement.IsEnabledProperty, CreateHistoryEnabledBinding());
            fileTypeIcon.Bind(AutomationProperties.AutomationIdProperty, CreateSelfBinding(FileTypeIcon.IconTypeProperty, "FileIconAutomationIdConverter"));

            uploadItemGrid.Children.Add(CreateFileColumn(nameScope));
            uploadItemGrid.Children.Add(CreateFolderColumn(nameScope));
            uploadItemGrid.Children.Add(CreateAppliedActionsColumn(nameScope));
            uploadItemGrid.Children.Add(CreateActionsColumn(nameScope));

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Produces a button style for one class name: a hand cursor, no border or padding, a
        /// foreground taken from foregroundKey, the Inter font at 12 only when withFont is set, and
        /// a template built by buildTemplate for each button.
        /// </summary>
        private Style CreateLinkButtonStyle(string styleClass, string foregroundKey, bool withFont, string chromeName, Func<Button, INameScope, Control> buildTemplate)
        {
            var style = new Style(x => x.OfType<Button>().Class(styleClass));
            style.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, LookupResource(foregroundKey)));
            if (withFont)
            {
                style.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, LookupResource("InterFont")));
                style.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
            }
            style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)));
            style.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(buildTemplate)));

            // Nested under the button style, this sets Opacity 1 on the template Border named
            // chromeName while the button is hovered. It matches only if buildTemplate creates a
            // Border with exactly that name.
            var hoverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name(chromeName));
            hoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
            style.Children.Add(hoverStyle);
            return style;
        }

        /// <summary>
        /// Fills grid column 1 with a stretched button that runs OpenFileCommand and turns off with
        /// the history. Its content stacks the file name above the completion time.
        /// </summary>
        private Border CreateFileColumn(INameScope nameScope)
        {
            var host = new Border();
            Grid.SetColumn(host, 1);

            var fileNameButton = new Button
            {
                Name = "FileNameButton",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 6, 12, 6),
            };
            host.Child = fileNameButton;
            Register(nameScope, fileNameButton);
            AutomationProperties.SetAutomationId(fileNameButton, "uploadItemFileNameBtn");
            fileNameButton.Bind(Button.CommandProperty, new Binding("OpenFileCommand"));
            fileNameButton.Bind(InputElement.IsEnabledProperty, CreateHistoryEnabledBinding());
            fileNameButton.Classes.Add("OpenFileButtonStyle");
            ToolTip.SetTip(fileNameButton, Lang.UploadsHistoryOpenFileText);

            var textBorder = new Border { Padding = new Thickness(0, 1, 0, 1) };
            fileNameButton.Content = textBorder;

            var textPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
            textBorder.Child = textPanel;

            // Long names are cut with an ellipsis, so a tooltip bound to the same FileName gives
            // the full text.
            var fileNameText = new TextBlock { Name = "uploadItemFileName", TextTrimming = TextTrimming.CharacterEllipsis };
            textPanel.Children.Add(fileNameText);
            fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
            Register(nameScope, fileNameText);
            AutomationProperties.SetAutomationId(fileNameText, "uploadItemFileName");
            fileNameText.Classes.Add("FileNameText");
            fileNameText.Bind(ToolTip.TipProperty, new Binding("FileName"));

            var uploadDateText = new TextBlock { Name = "uploadDate", FontSize = 12 };
            textPanel.Children.Add(uploadDateText);
            Register(nameScope, uploadDateText);
            AutomationProperties.SetAutomationId(uploadDateText, "uploadItemDate");
            uploadDateText.Bind(TextBlock.TextProperty, new Binding("UploadCompletedAt") { StringFormat = "{0:g}" });
            // SetValue stores the brush resolved at this moment, so the value does not follow
            // later resource changes the way a dynamic resource would.
            uploadDateText.SetValue(TextBlock.ForegroundProperty, LookupResource("TextTertiary"));
            uploadDateText.SetValue(TextBlock.FontFamilyProperty, LookupResource("InterFont"));

            return host;
        }

        /// <summary>
        /// Fills grid column 2 with a button that runs OpenLocationCommand. An auto-width access
        /// icon sits left of a star column that holds the client name above the parent folder name.
        /// </summary>
        private Border CreateFolderColumn(INameScope nameScope)
        {
            var host = new Border();
            Grid.SetColumn(host, 2);

            var folderButton = new Button
            {
                Name = "FolderNameBtn",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 6, 12, 6),
            };
            host.Child = folderButton;
            Register(nameScope, folderButton);
            AutomationProperties.SetAutomationId(folderButton, "uploadItemFolderNameBtn");
            folderButton.Classes.Add("OpenLocationButtonStyle");
            folderButton.Bind(Button.CommandProperty, new Binding("OpenLocationCommand"));
            folderButton.Bind(InputElement.IsEnabledProperty, CreateHistoryEnabledBinding());
            ToolTip.SetTip(folderButton, Lang.UploadsHistoryOpenLocationText);

            var folderGrid = new Grid();
            folderButton.Content = folderGrid;
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            var accessIcon = new FolderAccessRightsIcon
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            folderGrid.Children.Add(accessIcon);
            // The icon shows the parent directory's client access. Its automation id is computed
            // from that same property through the converter, so the two change together.
            accessIcon.Bind(FolderAccessRightsIcon.FolderClientAccessProperty, new Binding("ParentDirectory.DirectoryClientAccess"));
            accessIcon.Bind(AutomationProperties.AutomationIdProperty, CreateSelfBinding(FolderAccessRightsIcon.FolderClientAccessProperty, "FolderAccessAutomationIdConverter"));

            var textBorder = new Border { Padding = new Thickness(0, 1, 0, 1) };
            Grid.SetColumn(textBorder, 1);
            folderGrid.Children.Add(textBorder);

            var textPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
            textBorder.Child = textPanel;

            var accountNameText = new TextBlock { Name = "AccountName", TextTrimming = TextTrimming.CharacterEllipsis };
            textPanel.Children.Add(accountNameText);
            Register(nameScope, accountNameText);
            AutomationProperties.SetAutomationId(accountNameText, "uploadItemClientName");
            accountNameText.Bind(TextBlock.TextProperty, new Binding("ClientName"));
            accountNameText.Bind(ToolTip.TipProperty, new Binding("ClientName"));
            accountNameText.Classes.Add("FileNameText");

            var folderNameText = new TextBlock { Name = "uploadItemFolderName", TextTrimming = TextTrimming.CharacterEllipsis };
            textPanel.Children.Add(folderNameText);
            folderNameText.Bind(TextBlock.TextProperty, new Binding("ParentDirectory.Name"));
            Register(nameScope, folderNameText);
            AutomationProperties.SetAutomationId(folderNameText, "uploadItemFolderName");
            folderNameText.Classes.Add("LocationNameText");
            folderNameText.Bind(ToolTip.TipProperty, new Binding("ParentDirectory.Name"));

            return host;
        }

        /// <summary>
        /// Fills grid column 3 with applied-action badges, shown only while the row is not hovered.
        /// The host follows "!Tag" on the content border, found through the weakly referenced name
        /// scope from InitializeComponent.
        /// </summary>
        private Border CreateAppliedActionsColumn(INameScope nameScope)
        {
            var host = new Border { Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(host, 3);
            host.Bind(Visual.IsVisibleProperty, new Binding("!Tag") { ElementName = ContentBorderName, NameScope = new WeakReference<INameScope>(nameScope) });

            var appliedActions = new ItemsControl
            {
                Name = "appliedActionsControl",
                MaxWidth = 350,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            host.Child = appliedActions;
            Register(nameScope, appliedActions);
            appliedActions.Bind(ItemsControl.ItemsSourceProperty, new Binding("AppliedActions"));
            // Apart from the hover rule, the list stays hidden whenever HasAppliedActions is
            // false.
            appliedActions.Bind(Visual.IsVisibleProperty, new Binding("HasAppliedActions"));

            var visibleStyle = new Style(x => x.OfType<ItemsControl>());
            visibleStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
            appliedActions.Styles.Add(visibleStyle);

            // Matches the ItemsControl only while the named content border above it is under the
            // pointer, and then sets Opacity 0 and hides it. The plain style above restores
            // Opacity 1 otherwise.
            var hiddenOnHoverStyle = new Style(x => x.OfType<Border>().Name(ContentBorderName).Class(":pointerover").Descendant().OfType<ItemsControl>());
            hiddenOnHoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0d));
            hiddenOnHoverStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, false));
            appliedActions.Styles.Add(hiddenOnHoverStyle);

            appliedActions.ItemsPanel = new FuncTemplate<Panel?>(CreateAppliedActionsPanel);
            appliedActions.DataTemplates.Add(new FuncDataTemplate<AppliedAction>((action, scope) => CreateAppliedActionBadge(action, scope)));

            return host;
        }

        /// <summary>
        /// Fills grid column 4 with a grid whose single cell overlays the action buttons and a
        /// menu-dots icon. The buttons show on hover and the icon otherwise, so one takes the
        /// other's place.
        /// </summary>
        private Border CreateActionsColumn(INameScope nameScope)
        {
            var host = new Border { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(host, 4);

            var actionsGrid = new Grid();
            host.Child = actionsGrid;

            var actionsBorder = new Border();
            actionsGrid.Children.Add(actionsBorder);
            // When the history is disabled, this border hides every action button, hovered or not.
            // The menu icon still follows only the hover state.
            actionsBorder.Bind(Visual.IsVisibleProperty, CreateHistoryEnabledBinding());

            var actionsPanel = new StackPanel { Spacing = 8, Orientation = Orientation.Horizontal };
            actionsBorder.Child = actionsPanel;
            // Bound to "Tag" without negation, so the panel appears only while the row is hovered.
            actionsPanel.Bind(Visual.IsVisibleProperty, new Binding("Tag") { ElementName = ContentBorderName, NameScope = new WeakReference<INameScope>(nameScope) });

            var textButtonsPanel = new StackPanel
            {
                Spacing = 8,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            actionsPanel.Children.Add(textButtonsPanel);
            // HasDeliveryActions gates both text buttons at once, and each button is then also
            // gated by its own flag.
            textButtonsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasDeliveryActions"));

            var deliveryButton = new LanneTecToolbarTextButton
            {
                Name = "deliveryActionButton",
                VerticalAlignment = VerticalAlignment.Center,
                Content = Lang.UploadsHistoryDeliveryButtonText,
            };
            textButtonsPanel.Children.Add(deliveryButton);
            Register(nameScope, deliveryButton);
            AutomationProperties.SetAutomationId(deliveryButton, "uploadItemDeliveryBtn");
            deliveryButton.Bind(Button.CommandProperty, new Binding("DeliveryActionCommand"));
            deliveryButton.Bind(Visual.IsVisibleProperty, new Binding("CanExecuteDeliveryAction"));
            ToolTip.SetTip(deliveryButton, Lang.UploadsHistoryDeliveryButtonTooltip);

            // The tooltip is bound on this transparent host rather than on the button, which
            // IsConfigAndSendEnabled may disable.
            var configAndSendHost = new Border
            {
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
            };
            textButtonsPanel.Children.Add(configAndSendHost);
            configAndSendHost.Bind(Visual.IsVisibleProperty, new Binding("CanExecuteConfigAndSend"));
            configAndSendHost.Bind(ToolTip.TipProperty, new Binding("ConfigAndSendTooltip"));

            // The fixed ConfigureAndSend parameter tells the shared ExecuteWebActionCommand which
            // web action to run.
            var configAndSendButton = new LanneTecToolbarTextButton
            {
                Name = "configAndSendButton",
                CommandParameter = WebActionType.ConfigureAndSend,
                VerticalAlignment = VerticalAlignment.Center,
                Content = Lang.UploadsHistoryConfigAndSendButtonText,
            };
            configAndSendHost.Child = configAndSendButton;
            Register(nameScope, configAndSendButton);
            AutomationProperties.SetAutomationId(configAndSendButton, "uploadItemConfigAndSendBtn");
            configAndSendButton.Bind(Button.CommandProperty, new Binding("ExecuteWebActionCommand"));
            configAndSendButton.Bind(InputElement.IsEnabledProperty, new Binding("IsConfigAndSendEnabled"));

            var iconButtonsPanel = new StackPanel
            {
                Spacing = 2,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            actionsPanel.Children.Add(iconButtonsPanel);

            // The first six icon buttons share ExecuteWebActionCommand and differ only by their
            // WebActionType parameter. The notification, edit and delete buttons use their own
            // commands with no parameter. Edit has no visibility path, so it shows whenever the
            // panel does.
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "showInWebButton", "uploadItemShowInWebBtn", "ShowInLanneTecIconGeometry",
                "ExecuteWebActionCommand", WebActionType.ShowInWeb, "CanOpenInWeb", Lang.UploadsHistoryShowInWebActionTooltip));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "requestSignatureBtn", "uploadItemRequestSignatureBtn", "RequestSignatureActionIconGeometry",
                "ExecuteWebActionCommand", WebActionType.RequestSignature, "CanRequestSignature", Lang.UploadsHistoryRequestSignatureBtnTooltip));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "manageAccessBtn", "uploadItemManageAccessBtn", "ManageAccessActionIconGeometry",
                "ExecuteWebActionCommand", WebActionType.ManageAccess, "CanManageAccess", Lang.UploadsHistoryManageAccessBtnTooltip));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "RequestApprovalBtn", "uploadItemRequestApprovalBtn", "RequestApprovalActionIconGeometry",
                "ExecuteWebActionCommand", WebActionType.RequestApproval, "CanRequestApproval", Lang.UploadsHistoryRequestApprovalActionTxt));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "LinkToInvoiceBtn", "uploadItemLinkToInvoiceBtn", "LinkToInvoiceIconGeometry",
                "ExecuteWebActionCommand", WebActionType.LinkToInvoice, "CanLinkToInvoice", Lang.UploadsHistoryLinkToInvoiceActionTxt));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "LinkJobsBtn", "uploadItemLinkJobsBtn", "LinkJobsActionIconGeometry",
                "ExecuteWebActionCommand", WebActionType.LinkJobs, "CanLinkJobs", Lang.UploadsHistoryLinkJobsActionTxt));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "SendNotificationBtn", "uploadItemSendNotificationBtn", "SendNotificationIconGeometry",
                "SendNotificationCommand", null, "CanSendNotification", Lang.UploadsHistorySendNotificationActionTxt));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "EditUploadBtn", "uploadItemEditBtn", "EditActionIconGeometry",
                "EditUploadCommand", null, null, Lang.UploadsHistoryEditActionTooltip));
            iconButtonsPanel.Children.Add(CreateIconButton(nameScope, "DeleteUploadBtn", "uploadHistoryDeleteBtn", "BinGeometry",
                "DeleteUploadCommand", null, "CanDelete", Lang.UploadsHistoryDeleteActionTxt));

            // Sits in the same grid cell as actionsBorder and is right-aligned. It is hidden on
            // hover through "!Tag", when the action panel takes its place.
            var menuIcon = new PathIcon
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10),
            };
            actionsGrid.Children.Add(menuIcon);
            menuIcon.SetValue(PathIcon.DataProperty, LookupResource("MenuDotsIconGeometry"));
            AutomationProperties.SetAutomationId(menuIcon, "uploadItemMenu");
            menuIcon.SetValue(TemplatedControl.ForegroundProperty, LookupResource("IconGray"));
            menuIcon.Bind(Visual.IsVisibleProperty, new Binding("!Tag") { ElementName = ContentBorderName, NameScope = new WeakReference<INameScope>(nameScope) });

            return host;
        }

        /// <summary>
        /// Creates one registered icon button with a 20 by 20 icon, the given automation id and
        /// tooltip, and a command bound by path from the data context.
        /// </summary>
        private LanneTecIconButtonSecondary CreateIconButton(INameScope nameScope, string name, string automationId, string iconKey,
            string commandPath, WebActionType? commandParameter, string? visibilityPath, string tooltip)
        {
            var button = new LanneTecIconButtonSecondary
            {
                Name = name,
                VerticalAlignment = VerticalAlignment.Center,
                IconHeight = 20,
                IconWidth = 20,
            };
            Register(nameScope, button);
            AutomationProperties.SetAutomationId(button, automationId);
            button.SetValue(LanneTecIconButtonSecondary.IconProperty, LookupResource(iconKey));
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            // A null parameter leaves CommandParameter unset, and a null visibilityPath below
            // leaves the button visible whenever its panel is.
            if (commandParameter.HasValue)
            {
                button.CommandParameter = commandParameter.Value;
            }
            if (visibilityPath != null)
            {
                button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            }
            ToolTip.SetTip(button, tooltip);
            return button;
        }

        /// <summary>
        /// Negates IsHistoryDisabled on the nearest UploadRowControl ancestor. Every element built
        /// here sits inside this row, which is itself an UploadRowControl, so that ancestor is this
        /// row.
        /// </summary>
        private static Binding CreateHistoryEnabledBinding()
        {
            return new Binding("!" + UploadRowControl.IsHistoryDisabledProperty.Name)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UploadRowControl) },
            };
        }

        /// <summary>
        /// Binds a property of the element to another of its own properties, passed through the
        /// named converter. A resource that is not an IValueConverter yields a binding with no
        /// converter.
        /// </summary>
        private Binding CreateSelfBinding(AvaloniaProperty property, string converterKey)
        {
            return new Binding(property.Name)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                Converter = LookupResource(converterKey) as IValueConverter,
            };
        }

        /// <summary>
        /// Uses the element's Name as the key, so each element passed in must be named first.
        /// Avalonia's NameScope rejects a second, different element under a name that is already
        /// registered.
        /// </summary>
        private static void Register(INameScope nameScope, StyledElement element)
        {
            nameScope.Register(element.Name!, element);
        }

        /// <summary>
        /// Searches the control's own resource lookup for its current theme variant first, then the
        /// application's resources for the application's variant. A key found in neither throws
        /// KeyNotFoundException, which aborts InitializeComponent.
        /// </summary>
        private object? LookupResource(string key)
        {
            if (this.TryFindResource(key, ActualThemeVariant, out var value))
            {
                return value;
            }

            var application = Avalonia.Application.Current;
            if (application != null && application.TryGetResource(key, application.ActualThemeVariant, out value))
            {
                return value;
            }

            throw new KeyNotFoundException($"Static resource '{key}' not found.");
        }
    }
}
