/*
 * Implements IIntent with a single private GameObject field named target.
 */
using UnityEngine;
namespace BraneRex.UI
{
    public class Intent : IIntent
    {
        private GameObject target;
    }
}
