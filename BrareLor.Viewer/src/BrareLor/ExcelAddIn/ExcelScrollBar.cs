/*
 * Parses a XAML string into a WPF ScrollBar Style at runtime, splicing the size and colour
 * constants into the markup as text. The Style property parses on the first read from a thread and
 * hands back that same instance to later reads from that thread. A thread that never reads it
 * never parses anything. Any thread that does read it gets its own parsed copy, so several UI
 * threads never share one Style object.
 */
using System.Windows;
using System.Windows.Markup;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Excel-like scrollbar chrome: an implicit style keyed on the ScrollBar
    /// type, with a thin rounded thumb that darkens on hover and drag and a
    /// track that shows only under the mouse. Built once per thread on first
    /// use.
    /// </summary>
    internal static class ExcelScrollBar
    {
        /// <summary>
        /// Kept as a string because it is concatenated straight into the markup. A vertical bar
        /// uses it for Width and MinWidth, a horizontal one for Height and MinHeight. The thumb's
        /// 2px margins on both long edges leave 11 - 2 - 2 = 7px. The 3.5 corner radius is exactly
        /// half of that, which gives the thumb fully rounded ends.
        /// </summary>
        private const string Thickness = "11";
        /// <summary>
        /// Applied to the Root grid only while the mouse is over the bar. Otherwise the Background
        /// setter keeps the track transparent.
        /// </summary>
        private const string TrackHex = "#F5F5F5";
        private const string ThumbHex = "#C1C1C1";
        private const string ThumbHoverHex = "#A8A8A8";
        /// <summary>
        /// The drag trigger comes after the hover trigger in the thumb template. While dragging,
        /// the mouse is usually over the thumb as well, so both triggers are true, and the later
        /// one wins with this darkest colour.
        /// </summary>
        private const string ThumbDragHex = "#787878";

        /// <summary>
        /// No initializer, so the field starts out null on each thread and is filled separately per
        /// thread.
        /// </summary>
        [System.ThreadStatic]
        private static Style cached;

        public static Style Style
        {
            // If Build throws, for example on a XAML parse error, cached stays null and the next
            // read tries to parse again.
            get { return cached ?? (cached = Build()); }
        }

        /// <summary>
        /// XamlReader.Parse gets no parser context, so the markup must declare the presentation
        /// namespace itself, and the x namespace is needed for x:Name.
        /// </summary>
        private static Style Build()
        {
            // ScrollBar finds its track by the name PART_Track, and renaming it stops dragging and
            // paging from working. The vertical track is reversed so that its minimum sits at the
            // top. The page buttons draw a Transparent border rather than none, which keeps the
            // empty track hit-testable so a click there still pages. Focusable='False' stops those
            // clicks from taking keyboard focus. The named elements PageBack, PageForward and
            // ThumbHost exist so the orientation trigger can reach them.
            return (Style)XamlReader.Parse(
                "\r\n" +
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n" +
                "       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\n" +
                "       TargetType='ScrollBar'>\r\n" +
                "  <Setter Property='Background' Value='Transparent'/>\r\n" +
                "\r\n" +
                "  <!-- Vertical is the default shape; the Orientation trigger below turns the\r\n" +
                "       same template on its side. Without that trigger this style still claimed\r\n" +
                "       every ScrollBar, so a horizontal one came out as an 11px-wide vertical\r\n" +
                "       pill floating in the middle of the empty space under the rows. -->\r\n" +
                "  <Setter Property='Width' Value='" + Thickness + "'/>\r\n" +
                "  <Setter Property='MinWidth' Value='" + Thickness + "'/>\r\n" +
                "  <Setter Property='Template'>\r\n" +
                "    <Setter.Value>\r\n" +
                "      <ControlTemplate TargetType='ScrollBar'>\r\n" +
                "        <Grid x:Name='Root' Background='{TemplateBinding Background}'>\r\n" +
                "          <Track x:Name='PART_Track' IsDirectionReversed='True'>\r\n" +
                "            <Track.DecreaseRepeatButton>\r\n" +
                "              <RepeatButton x:Name='PageBack' Command='ScrollBar.PageUpCommand' Focusable='False'>\r\n" +
                "                <RepeatButton.Template>\r\n" +
                "                  <ControlTemplate TargetType='RepeatButton'>\r\n" +
                "                    <Border Background='Transparent'/>\r\n" +
                "                  </ControlTemplate>\r\n" +
                "                </RepeatButton.Template>\r\n" +
                "              </RepeatButton>\r\n" +
                "            </Track.DecreaseRepeatButton>\r\n" +
                "\r\n" +
                "            <Track.Thumb>\r\n" +
                "              <Thumb x:Name='ThumbHost' Margin='2,0,2,0'>\r\n" +
                "                <Thumb.Template>\r\n" +
                "                  <ControlTemplate TargetType='Thumb'>\r\n" +
                "                    <Border x:Name='Th' Background='" + ThumbHex + "' CornerRadius='3.5'\r\n" +
                "                            SnapsToDevicePixels='True'/>\r\n" +
                "                    <ControlTemplate.Triggers>\r\n" +
                "                      <Trigger Property='IsMouseOver' Value='True'>\r\n" +
                "                        <Setter TargetName='Th' Property='Background' Value='" + ThumbHoverHex + "'/>\r\n" +
                "                      </Trigger>\r\n" +
                "                      <Trigger Property='IsDragging' Value='True'>\r\n" +
                "                        <Setter TargetName='Th' Property='Background' Value='" + ThumbDragHex + "'/>\r\n" +
                "                      </Trigger>\r\n" +
                "                    </ControlTemplate.Triggers>\r\n" +
                "                  </ControlTemplate>\r\n" +
                "                </Thumb.Template>\r\n" +
                "              </Thumb>\r\n" +
                "            </Track.Thumb>\r\n" +
                "\r\n" +
                "            <Track.IncreaseRepeatButton>\r\n" +
                "              <RepeatButton x:Name='PageForward' Command='ScrollBar.PageDownCommand' Focusable='False'>\r\n" +
                "                <RepeatButton.Template>\r\n" +
                "                  <ControlTemplate TargetType='RepeatButton'>\r\n" +
                "                    <Border Background='Transparent'/>\r\n" +
                "                  </ControlTemplate>\r\n" +
                "                </RepeatButton.Template>\r\n" +
                "              </RepeatButton>\r\n" +
                "            </Track.IncreaseRepeatButton>\r\n" +
                "          </Track>\r\n" +
                "        </Grid>\r\n" +
                "\r\n" +
                "        <ControlTemplate.Triggers>\r\n" +
                "          <Trigger Property='IsMouseOver' Value='True'>\r\n" +
                "            <Setter TargetName='Root' Property='Background' Value='" + TrackHex + "'/>\r\n" +
                "          </Trigger>\r\n" +
                "\r\n" +
                "          <!-- The same bar, laid on its side. Four things have to turn with\r\n" +
                "               it: the track's own orientation, the direction it counts in\r\n" +
                "               (a vertical track is reversed, a horizontal one is not), the\r\n" +
                "               paging commands, and the thumb's margins - which hold it off\r\n" +
                "               the long edges, so they swap axes too. -->\r\n" +
                "          <Trigger Property='Orientation' Value='Horizontal'>\r\n" +
                "            <Setter TargetName='PART_Track' Property='Orientation' Value='Horizontal'/>\r\n" +
                "            <Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/>\r\n" +
                "            <Setter TargetName='PageBack' Property='Command' Value='ScrollBar.PageLeftCommand'/>\r\n" +
                "            <Setter TargetName='PageForward' Property='Command' Value='ScrollBar.PageRightCommand'/>\r\n" +
                "            <Setter TargetName='ThumbHost' Property='Margin' Value='0,2,0,2'/>\r\n" +
                "          </Trigger>\r\n" +
                "        </ControlTemplate.Triggers>\r\n" +
                "      </ControlTemplate>\r\n" +
                "    </Setter.Value>\r\n" +
                "  </Setter>\r\n" +
                "\r\n" +
                "  <!-- On the Style, not in the template. A Style setter outranks a template\r\n" +
                "       trigger, so setting Width there left the bar 11px wide however it was\r\n" +
                "       oriented - which is what produced a vertical pill floating in the middle\r\n" +
                "       of a horizontal scrollbar's space. -->\r\n" +
                "  <Style.Triggers>\r\n" +
                "    <Trigger Property='Orientation' Value='Horizontal'>\r\n" +
                "      <Setter Property='Width' Value='Auto'/>\r\n" +
                "      <Setter Property='MinWidth' Value='0'/>\r\n" +
                "      <Setter Property='Height' Value='" + Thickness + "'/>\r\n" +
                "      <Setter Property='MinHeight' Value='" + Thickness + "'/>\r\n" +
                "    </Trigger>\r\n" +
                "  </Style.Triggers>\r\n" +
                "</Style>");
        }
    }
}
