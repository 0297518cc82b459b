namespace NativeConnect
{
    /// <summary>
    /// Mode switch the host asks for with DoAction; END is the count sentinel.
    /// </summary>
    public enum NativeAction
    {
        EnterNormalMode,
        EnterFaceup,
        EnterFacetrack,
        END
    }
}
