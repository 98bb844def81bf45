/*
 * Builds the visual tree for one row of the extended-key list in code: an outer Border holding a
 * seven-column Grid with a key chip, a mode badge, a second key chip, hold and tap chips, a note
 * and a delete button. Nothing is given a value directly. Every text, brush, visibility flag and
 * the command are bound by name to the row's DataContext, so all of them resolve against whatever
 * item reaches the row. The object that item provides must therefore expose each bound name used
 * below.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using RenlaNor.Common.Controls;

namespace RenlaNor.App.Views.DeviceDetailsSections
{
    partial class ExtendedKeysSectionView : global::Avalonia.Controls.UserControl
    {
        private partial class ExtendedKeyRow
        {
            /// <summary>
            /// Each call builds a fresh, unshared tree, so every row owns its own controls. The
            /// outer Border is returned as object.
            /// </summary>
            public static object Build(IServiceProvider? serviceProvider)
            {
                // The extendedKeyRow class lets styles target the row, and the Border's only child
                // is the grid built next.
                var row = new Border();
                row.Classes.Add("extendedKeyRow");

                // The five Auto columns size to their content, the star column takes whatever
                // width is left for the note, and the last Auto column holds the delete button.
                // For example, if the row is 600 wide and the other six columns need 420, the note
                // column gets 180.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Child = grid;

                // Children[0]/StackPanel: key chip and its code
                var keyPanel = new StackPanel
                {
                    Spacing = 2D,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The column index, not the order of Add calls, places each child, so the
                // Children[n] labels only hold while the two keep matching.
                Grid.SetColumn(keyPanel, 0);
                grid.Children.Add(keyPanel);

                // The StackPanel stretches to its widest child, so centring keeps the chip centred
                // over a wider code line below it.
                var keyChip = new Border { HorizontalAlignment = HorizontalAlignment.Center };
                keyChip.Classes.Add("extendedKeyChip");
                keyPanel.Children.Add(keyChip);

                var keyText = new TextBlock();
                // Key1Label is a relative path, so it reads from the DataContext that the chip
                // inherits from the row.
                keyText.Bind(TextBlock.TextProperty, new Binding("Key1Label"));
                keyChip.Child = keyText;

                var key1BadgeText = new TextBlock();
                key1BadgeText.Classes.Add("extendedKeyPriorityTag");
                key1BadgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeBrush"));
                key1BadgeText.Bind(TextBlock.TextProperty, new Binding("Key1BadgeText"));
                // When HasKey1Badge is false, the key chip stands alone and the panel shrinks to the
                // chip's height.
                key1BadgeText.Bind(Visual.IsVisibleProperty, new Binding("HasKey1Badge"));
                keyPanel.Children.Add(key1BadgeText);

                // Children[1]/Border: mode badge
                var badge = new Border { Margin = new Thickness(8D, 0D, 8D, 0D) };
                Grid.SetColumn(badge, 1);
                badge.Classes.Add("extendedKeyBadge");
                // Both the badge background and the code text colour use BadgeBrush, so one value
                // keeps the row's accent consistent.
                badge.Bind(Border.BackgroundProperty, new Binding("BadgeBrush"));
                grid.Children.Add(badge);

                var modeText = new TextBlock();
                modeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
                badge.Child = modeText;

                // Children[2]/StackPanel: second key chip and its code
                var key2Panel = new StackPanel
                {
                    Spacing = 2D,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The second key panel sits directly after the mode badge, which places the badge
                // between the two key chips.
                Grid.SetColumn(key2Panel, 2);
                // Hiding the panel hides the chip and its code together, so HasKey2Badge only
                // matters when HasKey2 is true.
                key2Panel.Bind(Visual.IsVisibleProperty, new Binding("HasKey2"));
                grid.Children.Add(key2Panel);

                var key2Chip = new Border { HorizontalAlignment = HorizontalAlignment.Center };
                key2Chip.Classes.Add("extendedKeyChip");
                key2Panel.Children.Add(key2Chip);

                var key2Text = new TextBlock();
                key2Text.Bind(TextBlock.TextProperty, new Binding("Key2Label"));
                key2Chip.Child = key2Text;

                var key2BadgeText = new TextBlock();
                key2BadgeText.Classes.Add("extendedKeyPriorityTag");
                key2BadgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeBrush"));
                key2BadgeText.Bind(TextBlock.TextProperty, new Binding("Key2BadgeText"));
                key2BadgeText.Bind(Visual.IsVisibleProperty, new Binding("HasKey2Badge"));
                key2Panel.Children.Add(key2BadgeText);

                // Children[3]/Border: hold chip
                var holdChip = new Border { Margin = new Thickness(0D, 0D, 4D, 0D) };
                Grid.SetColumn(holdChip, 3);
                holdChip.Classes.Add("extendedKeyChip");
                holdChip.Bind(Visual.IsVisibleProperty, new Binding("HasHoldLabel"));
                grid.Children.Add(holdChip);

                var holdText = new TextBlock();
                holdText.Bind(TextBlock.TextProperty, new Binding("HoldLabel"));
                holdChip.Child = holdText;

                // Children[4]/Border: tap chip
                var tapChip = new Border();
                Grid.SetColumn(tapChip, 4);
                tapChip.Classes.Add("extendedKeyChip");
                tapChip.Bind(Visual.IsVisibleProperty, new Binding("HasTapLabel"));
                grid.Children.Add(tapChip);

                var tapText = new TextBlock();
                tapText.Bind(TextBlock.TextProperty, new Binding("TapLabel"));
                tapChip.Child = tapText;

                // Children[5]/TextBlock: note
                var note = new TextBlock { Margin = new Thickness(12D, 0D, 8D, 0D) };
                Grid.SetColumn(note, 5);
                note.Classes.Add("extendedKeysNote");
                note.Bind(TextBlock.TextProperty, new Binding("ParameterText"));
                note.Bind(Visual.IsVisibleProperty, new Binding("HasParameterText"));
                note.VerticalAlignment = VerticalAlignment.Center;
                note.TextTrimming = TextTrimming.CharacterEllipsis;
                // With wrapping and MaxLines set to 2, a long note takes up to two lines. Text
                // beyond the second line is cut with an ellipsis. A narrower row leaves less star
                // width, so the note wraps sooner.
                note.TextWrapping = TextWrapping.Wrap;
                note.MaxLines = 2;
                grid.Children.Add(note);

                // Children[6]/Button: delete
                var deleteButton = new Button();
                Grid.SetColumn(deleteButton, 6);
                deleteButton.Classes.Add("extendedKeyDelete");
                // The tooltip follows the ExtendedKeys_Delete resource through an observable, so
                // it updates when that resource's value changes instead of keeping the value read
                // at build time.
                deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("ExtendedKeys_Delete"));
                // DeleteCommand is resolved on the row's DataContext, so each item must expose it.
                deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
                // An empty Binding has no path, so it passes the row's DataContext (the assignment
                // itself) as the parameter. DeleteCommand therefore knows which item to delete.
                deleteButton.Bind(Button.CommandParameterProperty, new Binding());
                grid.Children.Add(deleteButton);

                // The icon is fixed at 16 by 16, and Stretch.Uniform keeps the SVG's aspect ratio
                // inside that box.
                var deleteIcon = new SvgImageView
                {
                    SourceUri = "avares://RenlaNor.Common/Assets/Icons/Delete-Small.svg",
                    TintColor = Color.FromUInt32(0xB2BEBCEA),
                    Width = 16D,
                    Height = 16D,
                    Stretch = Stretch.Uniform
                };
                deleteButton.Content = deleteIcon;

                // All bindings are already in place, so they resolve once a DataContext reaches
                // the returned Border.
                return row;
            }
        }
    }
}
