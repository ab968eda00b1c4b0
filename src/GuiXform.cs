using UnityEngine;

namespace DamageTracker;

/// <summary>
/// Little GUI matrix helpers.
/// </summary>
internal static class GuiXform
{
    /// <summary>
    /// Rotates the current GUI matrix by degrees around pivot, in the same
    /// screen space the GUI is drawn in.
    /// </summary>
    public static void RotateAroundPivot(float degrees, Vector2 pivot)
    {
        Vector3 p = new(pivot.x, pivot.y, 0f);
        Matrix4x4 keep = GUI.matrix;
        // Applied after the existing matrix: shift the pivot to the origin, rotate, then shift
        // back. The old matrix is not restored here, so callers save and reset GUI.matrix.
        GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, degrees), Vector3.one) *
            Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * keep;
    }

    /// <summary>
    /// Clips drawing to r, which also becomes the origin. Nested calls clip to the
    /// intersection. Pair with EndClip in a finally block.
    /// </summary>
    public static void BeginClip(Rect r)
    {
        // GUIStyle.none means the group draws no background.
        GUI.BeginGroup(r, GUIContent.none, GUIStyle.none);
    }

    public static void EndClip()
    {
        // Each BeginClip needs exactly one EndClip, or the groups are left unbalanced.
        GUI.EndGroup();
    }
}
