/*
 * Names the two left-panel tabs, with Bins as 0 and Effects as 1.
 */
using ZalreRio.UI;

namespace ZalreRio;

public enum LeftTab
{
    Bins,
    /// <summary>
    /// Effects has value 1, the index SelectionChanged passes to _selectLeftTab.
    /// </summary>
    Effects,
}
