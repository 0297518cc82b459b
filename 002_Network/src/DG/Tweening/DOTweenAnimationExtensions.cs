#if !DOTWEEN_194

namespace DG.Tweening
{
    public static class DOTweenAnimationExtensions
    {
        public static bool IsSameOrSubclassOf<T>(this UnityEngine.Component t)
        {
            return t is T;
        }
    }
}

#endif // not DOTween194
