using System.Collections;
using UnityEngine;

/// <summary>
/// Visual controller for a curved cable:
///  - Supports smoothing (lerp) follow and clean snapping to a port
///  - Provides robust return-to-spawn that doesn't break on refactors
/// Attach this to a GameObject named "Cable" and bind inspector references.
/// </summary>
[RequireComponent(typeof(Transform))]
public class CableVisualController : MonoBehaviour
{
    [Header("Visual")]
    [Range(4, 32)] public int segments = 12;
    [Range(0f, 1f)] public float sagFactor = 0.15f;

    [Header("References (auto-find if null)")]
    public Transform cableBodyStart;    // optional: child where visible base normally is (else control point at tailAnchor)
    public Transform cableBodyEnd;      // optional: head tip marker (else uses the displayed head position)
    public Transform tailAnchor;        // the spawn / plug base anchor (created automatically if missing)
    public Transform cableHeadRoot;     // root transform for the cable head (optional)
    public Transform cableSnapPos;      // tiny marker inside the head where the snap should be placed
    public LineRenderer lineRenderer;   // LineRenderer (optional; auto-find if missing)

    [Header("Spawn / Width")]
    public bool showBodyOnSpawn = true;
    public float lineStartWidth = 0.06f;
    public float lineEndWidth = 0.06f;

    // internal state
    Vector3 displayedHeadPos;   // smoothed head pos (what we render towards)
    Vector3 spawnAnchorPosition; // return target
    bool isSnapped;
    Transform snappedToPort;

    [Header("Smoothing (optional)")]
    public bool useHeadSmoothing = false;
    public float headSmoothSpeed = 12f;

    [Header("Return settings")]
    [Tooltip("If > 0, return will take exactly this many seconds (recommended).")]
    public float returnDuration = 0.3f;
    [Tooltip("If returnDuration <= 0, returnSpeed (units/sec) is used (legacy).")]
    public float returnSpeed = 4f;
    public bool allowGrabWhileReturning = true;

    [Header("Debug")]
    public bool debugMode = false;

    // coroutine handle + cancellation
    Coroutine returnCoroutine;
    bool isReturning = false;

    void Awake()
    {
        // Auto-find sane defaults
        if (lineRenderer == null)
            lineRenderer = GetComponentInChildren<LineRenderer>();

        if (cableHeadRoot == null)
        {
            var head = transform.Find("CableHead");
            if (head != null) cableHeadRoot = head;
        }

        if (cableSnapPos == null && cableHeadRoot != null)
        {
            var snap = cableHeadRoot.Find("CableSnapPos");
            if (snap != null) cableSnapPos = snap;
        }

        // Ensure tail anchor exists
        if (tailAnchor == null)
        {
            GameObject anchorGO = new GameObject(gameObject.name + "_TailAnchor");
            tailAnchor = anchorGO.transform;
            tailAnchor.position = transform.position;
            // The anchor takes the cable's parent rather than the cable itself, so it stays put
            // when the cable transform is moved.
            tailAnchor.SetParent(transform.parent);
        }

        // Spawn target is captured once here; moving tailAnchor later does not change it unless
        // SetTailAnchor is called.
        spawnAnchorPosition = tailAnchor.position;

        // initialize displayed head position to prefab head or snap position
        if (cableSnapPos != null) displayedHeadPos = cableSnapPos.position;
        else if (cableHeadRoot != null) displayedHeadPos = cableHeadRoot.position;
        else displayedHeadPos = transform.position;

        // Initialize LineRenderer
        if (lineRenderer != null)
        {
            // Keeps at least 4 points even if segments is set lower in code, matching the minimum
            // used when drawing.
            lineRenderer.positionCount = Mathf.Max(segments, 4);
            lineRenderer.startWidth = lineStartWidth;
            lineRenderer.endWidth = lineEndWidth;
            lineRenderer.enabled = showBodyOnSpawn;
        }
    }

    void Update()
    {
        if (lineRenderer == null) return;

        // When snapped override displayed head to snap port (stable)
        if (isSnapped && snappedToPort != null)
        {
            // While snapped the port wins over smoothing and the head markers, so a moving port
            // drags the cable end with it.
            displayedHeadPos = snappedToPort.position;
        }
        else if (useHeadSmoothing && !isReturning)
        {
            // lerp displayedHeadPos toward target head marker (cableSnapPos or root)
            Vector3 targetHead = (cableSnapPos != null) ? cableSnapPos.position :
                                 (cableHeadRoot != null) ? cableHeadRoot.position : transform.position;
            // Frame-rate dependent easing: the factor is clamped to 1 so a long frame jumps
            // straight to the target instead of overshooting.
            displayedHeadPos = Vector3.Lerp(displayedHeadPos, targetHead, Mathf.Clamp01(Time.deltaTime * headSmoothSpeed));
        }
        // if useHeadSmoothing == false or isReturning == true, displayedHeadPos will be driven directly by SetHeadPosition or coroutine

        Vector3 basePos = (cableBodyStart != null) ? cableBodyStart.position : tailAnchor.position;
        // A cableBodyEnd marker overrides displayedHeadPos entirely, so smoothing, snapping and
        // returning have no visible effect on the line while it is set.
        Vector3 endPos = (cableBodyEnd != null) ? cableBodyEnd.position : displayedHeadPos;

        DrawQuadraticBezier(basePos, endPos);
    }

    /// <summary>
    /// Draws a quadratic-like curve between p0 and p2: control point p1 is midpoint dipped by sagFactor in world-down.
    /// </summary>
    void DrawQuadraticBezier(Vector3 p0, Vector3 p2)
    {
        int count = Mathf.Max(4, segments);
        Vector3[] pts = new Vector3[count];

        Vector3 mid = (p0 + p2) * 0.5f;
        float dist = Vector3.Distance(p0, p2);
        // Control point sits below the midpoint by a fraction of the span, so sag grows with
        // distance: p0 (0,0), p2 (2,0), sagFactor 0.15 gives p1 (1,-0.3).
        Vector3 p1 = mid + Vector3.down * dist * sagFactor;

        for (int i = 0; i < count; i++)
        {
            // t runs from exactly 0 to exactly 1, so the first and last points land on p0 and p2;
            // count is at least 4, so count - 1 is never zero.
            float t = i / (float)(count - 1);
            Vector3 a = Vector3.Lerp(p0, p1, t);
            Vector3 b = Vector3.Lerp(p1, p2, t);
            // Lerping the two lerps gives the quadratic Bezier point; at t = 0.5 with the example
            // above the curve's lowest point is (1,-0.15), half the control point's dip.
            pts[i] = Vector3.Lerp(a, b, t);
        }

        lineRenderer.positionCount = count;
        lineRenderer.SetPositions(pts);
    }

    /// <summary>
    /// Optionally instruct this cable to use a different anchor as spawn/tail (call at runtime).
    /// </summary>
    public void SetTailAnchor(Transform anchor)
    {
        if (anchor == null) return;
        tailAnchor = anchor;
        // Only the position at call time is stored; later movement of this anchor does not
        // retarget the return.
        spawnAnchorPosition = anchor.position;
    }

    /// <summary>
    /// Set head position externally (e.g. during drag).
    /// This will cancel any in-progress return coroutine (if allowGrabWhileReturning == true, default).
    /// </summary>
    public void SetHeadPosition(Vector3 worldPos)
    {
        // A drag during a return either cancels it or is dropped entirely, depending on
        // allowGrabWhileReturning.
        if (isReturning)
        {
            if (allowGrabWhileReturning)
            {
                CancelReturn_Internal();
                if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) CancelReturn due to grab");
            }
            else
            {
                if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Grab ignored while returning");
                return;
            }
        }

        // Any drag unsnaps, so the next Update stops pinning the head to the old port.
        isSnapped = false;
        snappedToPort = null;

        if (cableSnapPos != null) cableSnapPos.position = worldPos;
        if (cableHeadRoot != null) cableHeadRoot.position = worldPos;

        displayedHeadPos = worldPos;

        if (lineRenderer != null && !lineRenderer.enabled)
            lineRenderer.enabled = true;
    }

    /// <summary>
    /// Snap the visible cable head to a port transform (call once confirmed).
    /// </summary>
    public void SnapTo(Transform portSnapTransform)
    {
        if (portSnapTransform == null) return;

        if (isReturning) CancelReturn_Internal();

        snappedToPort = portSnapTransform;
        isSnapped = true;

        if (cableSnapPos != null) cableSnapPos.position = portSnapTransform.position;
        if (cableHeadRoot != null) cableHeadRoot.position = portSnapTransform.position;

        displayedHeadPos = portSnapTransform.position;

        if (lineRenderer != null && !lineRenderer.enabled)
            lineRenderer.enabled = true;

        if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Snapped to {portSnapTransform.name}");
    }

    /// <summary>
    /// Release and return the head to the spawn/anchor point (body visibility is reset to showBodyOnSpawn when the head reaches it).
    /// This is the robust, coroutine-driven return.
    /// </summary>
    public void ReleaseAndReturnToSpawn()
    {
        // A second release while returning is ignored rather than restarting, so the head never
        // jumps back to its current start point.
        if (isReturning)
        {
            if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) ReleaseAndReturnToSpawn called but already returning — ignored.");
            return;
        }

        // Set before starting the coroutine because the coroutine checks this flag every frame and
        // exits when it is false.
        isReturning = true;
        // A release unplugs the head, so Update stops pinning it to the port it was snapped to.
        isSnapped = false;
        snappedToPort = null;

        // Either coroutine path ends by restoring body visibility to showBodyOnSpawn.
        if (returnDuration > 0f)
        {
            returnCoroutine = StartCoroutine(ReturnToSpawnCoroutine_TimeBased(returnDuration));
        }
        else
        {
            returnCoroutine = StartCoroutine(ReturnToSpawnCoroutine_SpeedBased());
        }

        if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Start return coroutine (duration={returnDuration}, speed={returnSpeed})");
    }

    /// <summary>
    /// Cancel any ongoing return coroutine. Fast and safe to call externally if needed.
    /// </summary>
    public void CancelReturn()
    {
        if (!isReturning) return;
        CancelReturn_Internal();
        if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) CancelReturn called externally");
    }

    /// <summary>
    /// Instantly snap head & body to spawn without waiting for coroutine.
    /// </summary>
    public void ResetToSpawnInstant()
    {
        // Safe to call when not returning; the helper only clears state.
        CancelReturn_Internal();

        isSnapped = false;
        snappedToPort = null;

        if (cableSnapPos != null) cableSnapPos.position = spawnAnchorPosition;
        if (cableHeadRoot != null) cableHeadRoot.position = spawnAnchorPosition;

        displayedHeadPos = spawnAnchorPosition;

        // Unlike SetHeadPosition and SnapTo, this can hide the body if showBodyOnSpawn is false.
        if (lineRenderer != null) lineRenderer.enabled = showBodyOnSpawn;
    }

    /// <summary>
    /// Returns the world position where the cable's snap point is located.
    /// </summary>
    public Vector3 GetCableSnapPosWorld()
    {
        if (cableSnapPos != null) return cableSnapPos.position;
        if (cableHeadRoot != null) return cableHeadRoot.position;
        return transform.position;
    }

    // -------------------------
    // PRIVATE: cancel coroutine
    // -------------------------
    private void CancelReturn_Internal()
    {
        if (returnCoroutine != null)
        {
            try { StopCoroutine(returnCoroutine); }
            catch { }
            returnCoroutine = null;
        }
        // Cleared even without a handle so a coroutine that is still running sees it and exits on
        // its next frame.
        isReturning = false;
    }

    // -------------------------
    // PRIVATE: time-based coroutine (recommended)
    // - Moves the head back exactly over returnDuration seconds.
    // - When complete, sets body visibility to showBodyOnSpawn.
    // - Can be aborted by calling CancelReturn_Internal (e.g. from SetHeadPosition).
    // -------------------------
    private IEnumerator ReturnToSpawnCoroutine_TimeBased(float duration)
    {
        if (lineRenderer != null && !lineRenderer.enabled)
            lineRenderer.enabled = true;

        float elapsed = 0f;
        // Start point is taken once, so the lerp below is a fixed-duration straight path, e.g. 0.3
        // s means the head is halfway at 0.15 s.
        Vector3 startHead = (cableSnapPos != null) ? cableSnapPos.position : (cableHeadRoot != null) ? cableHeadRoot.position : displayedHeadPos;

        // If duration <= 0 - instantaneous snap
        if (duration <= 0f)
        {
            if (cableSnapPos != null) cableSnapPos.position = spawnAnchorPosition;
            if (cableHeadRoot != null) cableHeadRoot.position = spawnAnchorPosition;
            displayedHeadPos = spawnAnchorPosition;

            isReturning = false;
            returnCoroutine = null;
            if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Return instantaneous");
            yield break;
        }

        while (elapsed < duration)
        {
            // Cancellation is cooperative: another caller clearing isReturning ends the loop on
            // the next frame.
            if (!isReturning)
            {
                returnCoroutine = null;
                if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Return coroutine aborted mid-way");
                yield break;
            }

            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            Vector3 newHead = Vector3.Lerp(startHead, spawnAnchorPosition, t);

            if (cableSnapPos != null) cableSnapPos.position = newHead;
            if (cableHeadRoot != null) cableHeadRoot.position = newHead;
            displayedHeadPos = newHead; // LineRenderer reads displayedHeadPos in Update()

            yield return null;
        }

        // final snap to spawn to avoid drift
        if (cableSnapPos != null) cableSnapPos.position = spawnAnchorPosition;
        if (cableHeadRoot != null) cableHeadRoot.position = spawnAnchorPosition;
        displayedHeadPos = spawnAnchorPosition;

        isReturning = false;
        returnCoroutine = null;

        // Restore spawn visibility of the body as it's fully returned
        if (lineRenderer != null) lineRenderer.enabled = showBodyOnSpawn;
        if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Return completed");
    }

    // -------------------------
    // PRIVATE: speed-based fallback (keeps previous behavior)
    // -------------------------
    private IEnumerator ReturnToSpawnCoroutine_SpeedBased()
    {
        if (lineRenderer != null && !lineRenderer.enabled)
            lineRenderer.enabled = true;

        // move at constant speed until within small epsilon
        while (true)
        {
            if (!isReturning)
            {
                returnCoroutine = null;
                if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Speed-based return aborted");
                yield break;
            }

            Vector3 cur = (cableSnapPos != null) ? cableSnapPos.position : (cableHeadRoot != null) ? cableHeadRoot.position : displayedHeadPos;

            // Reaching within 0.001 units ends the return; a returnSpeed of zero or less never
            // gets there, so the loop runs until cancelled.
            if (Vector3.Distance(cur, spawnAnchorPosition) <= 0.001f)
            {
                // final snap
                if (cableSnapPos != null) cableSnapPos.position = spawnAnchorPosition;
                if (cableHeadRoot != null) cableHeadRoot.position = spawnAnchorPosition;
                displayedHeadPos = spawnAnchorPosition;

                isReturning = false;
                returnCoroutine = null;

                if (lineRenderer != null) lineRenderer.enabled = showBodyOnSpawn;
                if (debugMode) Debug.Log($"[Cable] ({GetInstanceID()}) Speed-based return completed");
                yield break;
            }

            // MoveTowards does not overshoot, so the final step lands on the target and the
            // epsilon check above succeeds next frame.
            Vector3 next = Vector3.MoveTowards(cur, spawnAnchorPosition, returnSpeed * Time.deltaTime);

            if (cableSnapPos != null) cableSnapPos.position = next;
            if (cableHeadRoot != null) cableHeadRoot.position = next;
            displayedHeadPos = next;

            yield return null;
        }
    }
}
