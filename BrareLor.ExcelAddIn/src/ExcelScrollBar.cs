/*
 * Supplies a WPF Style that gives any ScrollBar a slim grey look, parsed from an inline XAML
 * string the first time a thread asks for it. The template keeps the standard ScrollBar parts, a
 * Track named PART_Track with a page button on each side of a Thumb. It draws the page buttons
 * transparent and the thumb as a rounded bar that darkens on hover and darker still while dragged.
 * Vertical is the built-in shape; one template trigger and one style trigger turn the same markup
 * into a horizontal bar.
 */
using System.Windows;
using System.Windows.Markup;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// A ScrollBar restyled as an Excel one: slim, pill-shaped, grey.
    ///
    /// The assembly has no XAML resources, so the style is parsed from a
    /// string literal.
    ///
    /// The horizontal sizes are set in Style.Triggers: the Style's own Width
    /// setter would otherwise keep a horizontal bar 11px wide.
    /// </summary>
    internal static class ExcelScrollBar
    {
        private const string Thickness = "11";
        private const string TrackHex = "#F5F5F5";
        private const string ThumbHex = "#C1C1C1";
        private const string ThumbHoverHex = "#A8A8A8";
        private const string ThumbDragHex = "#787878";

        /// <summary>
        /// WPF objects such as Style belong to the thread that created them, so each UI thread
        /// keeps its own parsed copy instead of sharing one.
        /// </summary>
        [System.ThreadStatic]
        private static Style cached;

        /// <summary>The themed style, parsed once per thread.</summary>
        public static Style Style
        {
            // The first read on a thread parses the XAML; later reads on that thread return the
            // same instance.
            get { return cached ?? (cached = Build()); }
        }

        /// <summary>
        /// Builds a new Style on every call; only the Style property caches it.
        /// </summary>
        private static Style Build()
        {
            // XamlReader.Parse needs the two xmlns declarations to resolve ScrollBar, Track and
            // the rest, and the result is cast straight to Style. The page buttons carry
            // ScrollBar.PageUpCommand and PageDownCommand, so a click on the empty track pages the
            // view. They are not focusable, so clicking them leaves focus where it was.
            // IsDirectionReversed puts a vertical track's minimum at the top. The thumb's 2px side
            // margins on an 11px bar leave it 7px wide, and its corner radius of 3.5 is half of
            // that, rounding each end into a semicircle.
            return (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='ScrollBar'>
  <Setter Property='Background' Value='Transparent'/>

  <!-- Vertical is the default shape; the Orientation trigger below turns the
       same template on its side. Without that trigger this style still claimed
       every ScrollBar, so a horizontal one came out as an 11px-wide vertical
       pill floating in the middle of the empty space under the rows. -->
  <Setter Property='Width' Value='11'/>
  <Setter Property='MinWidth' Value='11'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Grid x:Name='Root' Background='{TemplateBinding Background}'>
          <Track x:Name='PART_Track' IsDirectionReversed='True'>
            <Track.DecreaseRepeatButton>
              <RepeatButton x:Name='PageBack' Command='ScrollBar.PageUpCommand' Focusable='False'>
                <RepeatButton.Template>
                  <ControlTemplate TargetType='RepeatButton'>
                    <Border Background='Transparent'/>
                  </ControlTemplate>
                </RepeatButton.Template>
              </RepeatButton>
            </Track.DecreaseRepeatButton>

            <Track.Thumb>
              <Thumb x:Name='ThumbHost' Margin='2,0,2,0'>
                <Thumb.Template>
                  <ControlTemplate TargetType='Thumb'>
                    <Border x:Name='Th' Background='#C1C1C1' CornerRadius='3.5'
                            SnapsToDevicePixels='True'/>
                    <ControlTemplate.Triggers>
                      <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='Th' Property='Background' Value='#A8A8A8'/>
                      </Trigger>
                      <Trigger Property='IsDragging' Value='True'>
                        <Setter TargetName='Th' Property='Background' Value='#787878'/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>

            <Track.IncreaseRepeatButton>
              <RepeatButton x:Name='PageForward' Command='ScrollBar.PageDownCommand' Focusable='False'>
                <RepeatButton.Template>
                  <ControlTemplate TargetType='RepeatButton'>
                    <Border Background='Transparent'/>
                  </ControlTemplate>
                </RepeatButton.Template>
              </RepeatButton>
            </Track.IncreaseRepeatButton>
          </Track>
        </Grid>

        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='Root' Property='Background' Value='#F5F5F5'/>
          </Trigger>

          <!-- The same bar, laid on its side. Four things have to turn with
               it: the track's own orientation, the direction it counts in
               (a vertical track is reversed, a horizontal one is not), the
               paging commands, and the thumb's margins - which hold it off
               the long edges, so they swap axes too. -->
          <Trigger Property='Orientation' Value='Horizontal'>
            <Setter TargetName='PART_Track' Property='Orientation' Value='Horizontal'/>
            <Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/>
            <Setter TargetName='PageBack' Property='Command' Value='ScrollBar.PageLeftCommand'/>
            <Setter TargetName='PageForward' Property='Command' Value='ScrollBar.PageRightCommand'/>
            <Setter TargetName='ThumbHost' Property='Margin' Value='0,2,0,2'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>

  <!-- On the Style, not in the template. A Style setter outranks a template
       trigger, so setting Width there left the bar 11px wide however it was
       oriented - which is what produced a vertical pill floating in the middle
       of a horizontal scrollbar's space. -->
  <Style.Triggers>
    <Trigger Property='Orientation' Value='Horizontal'>
      <Setter Property='Width' Value='Auto'/>
      <Setter Property='MinWidth' Value='0'/>
      <Setter Property='Height' Value='11'/>
      <Setter Property='MinHeight' Value='11'/>
    </Trigger>
  </Style.Triggers>
</Style>");
        }
    }
}
