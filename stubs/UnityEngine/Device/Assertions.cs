// Stand-in for UnityEngine.Assertions (Unity engine): the project imports the namespace and calls
// no assertion, so Assert is empty.
namespace UnityEngine.Assertions
{
    public static class Assert { }
}
