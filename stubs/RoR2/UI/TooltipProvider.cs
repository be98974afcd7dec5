/*
 * Stand-in for the game's tooltip: its body is the text of its token, or a text set on it.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class TooltipProvider : MonoBehaviour
    {
        public string bodyToken;
        public string overrideBodyText;

        public string bodyText
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;
        }
    }
}
