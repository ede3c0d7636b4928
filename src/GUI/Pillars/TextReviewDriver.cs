/*
 * Calls TextReview.CheckWidth once per frame, after every Update has run.
 */
using UnityEngine;

namespace Stitchwork.GUI.Pillars
{
    internal sealed class TextReviewDriver : MonoBehaviour
    {
        private void LateUpdate() => TextReview.CheckWidth();
    }
}
