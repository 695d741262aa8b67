/*
 * Builds the parts of a tag list: a wrapping panel that holds chips, and a chip that shows one tag
 * string in small, faint text. Each factory returns a new control on every call and ignores its
 * service provider argument.
 */
#pragma warning disable 1591
#nullable disable

namespace CalraVo.Client.App.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Media;
    
    
    /// <summary>
    /// HostsScreen
    /// </summary>
    internal sealed partial class HostsScreen : global::Avalonia.Controls.UserControl {
        
        private partial class TileTemplates {
            
            public static object BuildTagChipPanel(global::System.IServiceProvider param) {
                var panel = new WrapPanel();
                return panel;
            }
            
            public static object BuildTagChip(global::System.IServiceProvider param) {
                var text = new TextBlock {
                    FontSize = 11.0,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // Read once from the tag label itself; the item is the string.
                text.Bind(TextBlock.TextProperty, new Binding(".") {
                    Mode = BindingMode.OneTime,
                });
                // The foreground follows the TextFaint resource through an observable, so it picks
                // up changes to that resource after the chip exists.
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextFaint"));
                
                // The right and bottom margins space chips apart in both directions once the wrap
                // panel flows them onto several rows.
                var chip = new Border {
                    Height = 21.0,
                    CornerRadius = new CornerRadius(5.0, 5.0, 5.0, 5.0),
                    Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
                    Margin = new Thickness(0.0, 0.0, 4.0, 4.0),
                    Child = text,
                };
                // No background is set here, so styles that select the chip class must supply any
                // fill.
                chip.Classes.Add("chip");
                
                return chip;
            }
        }
    }
}

#pragma warning restore 1591
