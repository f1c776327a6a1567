/*
 * Builds, entirely in code, the card that shows one generated clip. Every visible value and every
 * visibility switch is a binding to the clip set as the card's DataContext. The IsRunning, IsDone
 * and IsFailed flags choose which overlay and which row of buttons appear. Each button and menu
 * item binds a command through WindowCommand and passes the clip itself as its parameter. Each
 * call to Build creates a new control tree, so every clip gets its own card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace VideoCut.App.Views;

public partial class CreateStudioWindow : Window
{
    private static class CreationCard
    {
        /// <summary>
        /// Builds one clip card. Its DataContext is expected to be a clip that exposes Thumbnail,
        /// HasThumbnail, IsAudio, IsRunning, IsDone, IsFailed, CanMakeFinal, Status and the label
        /// properties bound below.
        /// </summary>
        public static Control Build()
        {
            // The fixed width keeps all cards the same size, and the right and bottom margins
            // leave a 10-pixel gap to the neighbouring cards.
            var card = new Border
            {
                Width = 244.0,
                Margin = new Thickness(0.0, 0.0, 10.0, 10.0)
            };
            card.Classes.Add("card");

            // Children are added from top to bottom in this order: preview, chips, prompt, info
            // line, error text, then the done, running and failed action rows.
            var stack = new StackPanel { Spacing = 5.0 };
            card.Child = stack;

            // The preview is a button, so clicking the picture opens the clip. Zero padding and
            // stretched content let the thumbnail fill the rounded 136-pixel area.
            var preview = new Button
            {
                Padding = new Thickness(0.0),
                Background = ThumbnailBackground,
                CornerRadius = new CornerRadius(6.0),
                Height = 136.0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            stack.Children.Add(preview);
            preview.Bind(Button.CommandProperty, WindowCommand("OpenCreationCommand"));
            // A Binding with no path binds to the DataContext itself, so the command receives the
            // whole clip. The same pattern is used for every command parameter below.
            preview.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(preview, "Open full size");

            // A Panel places all its children in the same cell, so the thumbnail, the audio mark
            // and the progress block lie on top of each other, with later children drawn above
            // earlier ones. Their bindings decide which of them show.
            var previewPanel = new Panel();
            preview.Content = previewPanel;

            var thumbnail = new Image();
            previewPanel.Children.Add(thumbnail);
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            // Uniform keeps the picture's aspect ratio and leaves empty bands inside the preview
            // instead of cropping it.
            thumbnail.Stretch = Stretch.Uniform;
            thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));

            var audioMark = new TextBlock
            {
                Text = "♪",
                FontSize = 44.0,
                Foreground = new ImmutableSolidColorBrush(0xFFC4B5FDu),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            previewPanel.Children.Add(audioMark);
            audioMark.Bind(Visual.IsVisibleProperty, new Binding("IsAudio"));

            var progressPanel = new StackPanel();
            previewPanel.Children.Add(progressPanel);
            progressPanel.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
            progressPanel.VerticalAlignment = VerticalAlignment.Center;
            progressPanel.Margin = new Thickness(16.0);
            progressPanel.Spacing = 6.0;

            // The bar is indeterminate because no progress value is bound; the Status text below
            // it is the only progress detail.
            progressPanel.Children.Add(new ProgressBar { IsIndeterminate = true });

            var progressText = new TextBlock();
            progressPanel.Children.Add(progressText);
            // While the clip is running, Status appears here in the preview. When the clip has
            // failed, the same property appears as the error text further down.
            progressText.Bind(TextBlock.TextProperty, new Binding("Status"));
            progressText.HorizontalAlignment = HorizontalAlignment.Center;
            progressText.FontSize = 12.0;
            progressText.TextWrapping = TextWrapping.Wrap;
            progressText.TextAlignment = TextAlignment.Center;

            // The first chip always shows Model. The other two chips hide themselves when their
            // text is null or empty, so the wrap panel then holds fewer chips.
            var chips = new WrapPanel();
            stack.Children.Add(chips);

            var firstChip = new Border();
            chips.Children.Add(firstChip);
            firstChip.Classes.Add("chip");
            var firstChipText = new TextBlock();
            firstChip.Child = firstChipText;
            firstChipText.Bind(TextBlock.TextProperty, new Binding("Model"));

            var secondChip = new Border();
            chips.Children.Add(secondChip);
            secondChip.Classes.Add("chip");
            secondChip.Bind(Visual.IsVisibleProperty, new Binding("KindText") { Converter = StringConverters.IsNotNullOrEmpty });
            var secondChipText = new TextBlock();
            secondChip.Child = secondChipText;
            secondChipText.Bind(TextBlock.TextProperty, new Binding("KindText"));

            var thirdChip = new Border();
            chips.Children.Add(thirdChip);
            thirdChip.Classes.Add("chip");
            thirdChip.Bind(Visual.IsVisibleProperty, new Binding("CostText") { Converter = StringConverters.IsNotNullOrEmpty });
            var thirdChipText = new TextBlock();
            thirdChip.Child = thirdChipText;
            thirdChipText.Bind(TextBlock.TextProperty, new Binding("CostText"));

            var prompt = new TextBlock();
            stack.Children.Add(prompt);
            prompt.Bind(TextBlock.TextProperty, new Binding("Prompt"));
            prompt.TextWrapping = TextWrapping.Wrap;
            // Long prompts are cut to three wrapped lines and end with an ellipsis, which keeps
            // card heights close to each other.
            prompt.MaxLines = 3;
            prompt.TextTrimming = TextTrimming.CharacterEllipsis;
            prompt.FontSize = 12.0;

            // The info line is built from inline runs: the creation time, a dot separator and
            // Details. Together they form a single wrapping muted line.
            var info = new TextBlock { FontSize = 10.5 };
            stack.Children.Add(info);
            info.Classes.Add("muted");
            info.TextWrapping = TextWrapping.Wrap;
            // The format prints the day without a leading zero, the abbreviated month name for the
            // current culture and a 24-hour time.
            var dateRun = new Run();
            // Run.Text binds both ways by default; one way keeps the shown text from being parsed
            // back into Created.
            dateRun.Bind(Run.TextProperty, new Binding("Created") { StringFormat = "{0:d MMM, HH:mm}", Mode = BindingMode.OneWay });
            // The null-forgiving operator assumes Inlines already exists on a new TextBlock.
            info.Inlines!.Add(dateRun);
            info.Inlines.Add(new Run { Text = " · " });
            var detailRun = new Run();
            detailRun.Bind(Run.TextProperty, new Binding("Details"));
            info.Inlines.Add(detailRun);

            // The error text shares Status with the progress overlay but is visible only when
            // IsFailed is true.
            var error = new TextBlock();
            stack.Children.Add(error);
            error.Bind(TextBlock.TextProperty, new Binding("Status"));
            error.Classes.Add("error");
            error.FontSize = 11.0;
            error.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));

            // Column 0 stretches to take the free width, column 1 is a fixed 6-pixel gap, and
            // column 2 sizes to the more button.
            var actions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(6.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                }
            };
            stack.Children.Add(actions);
            // The whole primary row appears only for finished clips. Running and failed clips use
            // their own rows further down.
            actions.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));

            var addButton = new Button();
            actions.Children.Add(addButton);
            addButton.Classes.Add("primary");
            addButton.Content = "Add to timeline";
            addButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            addButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            addButton.Bind(Button.CommandProperty, WindowCommand("AddCreationToTimelineCommand"));
            addButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(addButton, "Places it at the playhead");
            // Both primary buttons sit in column 0, and opposite CanMakeFinal bindings keep only one
            // visible at a time. The leading "!" negates the bound value.
            addButton.Bind(Visual.IsVisibleProperty, new Binding("!CanMakeFinal"));

            // No column is set, so this button also lands in column 0 and replaces the add button
            // when CanMakeFinal is true.
            var finalButton = new Button();
            actions.Children.Add(finalButton);
            finalButton.Classes.Add("primary");
            finalButton.Content = "Make final 1080p";
            finalButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            finalButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            finalButton.Bind(Visual.IsVisibleProperty, new Binding("CanMakeFinal"));
            finalButton.Bind(Button.CommandProperty, WindowCommand("MakeFinalCommand"));
            finalButton.Bind(Button.CommandParameterProperty, new Binding());

            // Only this button is moved to column 2, which puts it to the right of whichever
            // primary button is visible.
            var moreButton = new Button();
            actions.Children.Add(moreButton);
            Grid.SetColumn(moreButton, 2);
            moreButton.Content = "⋯";
            moreButton.FontSize = 15.0;
            moreButton.Width = 38.0;
            moreButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            ToolTip.SetTip(moreButton, "More: continue it, use as reference, reuse settings, show file, remove");

            // The flyout opens below the more button and lines up with its right edge.
            var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

            var addItem = new MenuItem { Header = "Add to timeline" };
            menu.Items.Add(addItem);
            // This item appears only when CanMakeFinal is true, that is, when the final button has
            // taken the add button's place in the row. Adding to the timeline therefore stays
            // reachable in both states.
            addItem.Bind(Visual.IsVisibleProperty, new Binding("CanMakeFinal"));
            addItem.Bind(MenuItem.CommandProperty, WindowCommand("AddCreationToTimelineCommand"));
            addItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var continueItem = new MenuItem { Header = "Continue it (its last frame starts a new video)" };
            menu.Items.Add(continueItem);
            // Continuing and using as a reference are hidden for audio clips, since both work from
            // a picture.
            continueItem.Bind(Visual.IsVisibleProperty, new Binding("!IsAudio"));
            continueItem.Bind(MenuItem.CommandProperty, WindowCommand("ContinueFromCommand"));
            continueItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var referenceItem = new MenuItem { Header = "Use as a reference picture" };
            menu.Items.Add(referenceItem);
            referenceItem.Bind(Visual.IsVisibleProperty, new Binding("!IsAudio"));
            referenceItem.Bind(MenuItem.CommandProperty, WindowCommand("UseAsReferenceCommand"));
            referenceItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var reuseItem = new MenuItem { Header = "Reuse prompt and settings" };
            menu.Items.Add(reuseItem);
            reuseItem.Bind(MenuItem.CommandProperty, WindowCommand("ReuseSettingsCommand"));
            reuseItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var openItem = new MenuItem { Header = "Open full size" };
            menu.Items.Add(openItem);
            openItem.Bind(MenuItem.CommandProperty, WindowCommand("OpenCreationCommand"));
            openItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var showFileItem = new MenuItem { Header = "Show the file" };
            menu.Items.Add(showFileItem);
            showFileItem.Bind(MenuItem.CommandProperty, WindowCommand("RevealCreationCommand"));
            showFileItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            // The separator sets the remove item apart from the other actions.
            menu.Items.Add(new Separator());

            var removeItem = new MenuItem { Header = "Remove from this list" };
            menu.Items.Add(removeItem);
            removeItem.Bind(MenuItem.CommandProperty, WindowCommand("RemoveCreationCommand"));
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            moreButton.Flyout = menu;

            // The running row offers only Cancel, and it shows under the same IsRunning flag as
            // the progress overlay.
            var runningActions = new WrapPanel();
            stack.Children.Add(runningActions);
            runningActions.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));

            var cancelButton = new Button();
            runningActions.Children.Add(cancelButton);
            cancelButton.Classes.Add("tool");
            cancelButton.Content = "Cancel";
            cancelButton.Bind(Button.CommandProperty, WindowCommand("CancelCreationCommand"));
            cancelButton.Bind(Button.CommandParameterProperty, new Binding());

            // The failed row reuses two commands from the menu: ReuseSettingsCommand returns to
            // the form and RemoveCreationCommand drops the clip from the list.
            var failedActions = new WrapPanel();
            stack.Children.Add(failedActions);
            failedActions.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));

            var backButton = new Button();
            failedActions.Children.Add(backButton);
            backButton.Classes.Add("tool");
            backButton.Content = "Back to the form";
            backButton.Bind(Button.CommandProperty, WindowCommand("ReuseSettingsCommand"));
            backButton.Bind(Button.CommandParameterProperty, new Binding());

            var removeButton = new Button();
            failedActions.Children.Add(removeButton);
            removeButton.Classes.Add("tool");
            removeButton.Content = "Remove";
            removeButton.Bind(Button.CommandProperty, WindowCommand("RemoveCreationCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            // The outer border is the root of the card, and every binding above resolves against
            // the DataContext that this border passes down to its children.
            return card;
        }
    }
}
