/*
 * Lists the actions a hotkey can trigger, as one enum.
 */
namespace WelroRex.App
{
    public enum HkAction
    {
        /// <summary>
        /// Numbering starts at one, so zero, the default value, is no named action.
        /// </summary>
        Hide = 1, Through, Exclude, Status, Quit,
        Next, Prev, Model, FontUp, FontDown, BgCycle, Script, JumpLock,
        Top, Play, Mode, Speed, Align, Guide, Settings, SpeedUp, SpeedDown, Questions, NumberBoard,
        PreviousParagraph, NextParagraph
    }
}
