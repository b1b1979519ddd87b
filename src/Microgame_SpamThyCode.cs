/*
 * Runs a typing microgame that is won by pressing enough printable keys. OnStart sets a per-tier
 * target of at least 1, compiles the optional regex filter and resets the counters. OnUpdate waits
 * out preStartAcceptDelay, then each frame reads keys, refreshes the displays and reports a win
 * once the count reaches the target. Both key-reading paths funnel accepted characters into
 * AcceptCharacter, which appends to a trimmed display buffer and increments typedCount.
 * ProcessInput calls the path on the new Input System.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem; // new input system
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using TMPro;


public class Microgame_SpamThyCode : MicrogameBase
{
    [Header("Targets per Tier (press count required to win)")]
    [Tooltip("Target presses to win on Flow tier.")]
    [SerializeField] private int ChrTargetAmountFlow = 12;
    [Tooltip("Target presses to win on Grind tier.")]
    [SerializeField] private int ChrTargetAmountGrind = 20;
    [Tooltip("Target presses to win on Crunch tier.")]
    [SerializeField] private int ChrTargetAmountCrunch = 30;

    [Header("Display")]
    [Tooltip("Optional: TMP field to display the typed characters (append-only).")]
    [SerializeField] private TextMeshProUGUI typedTextDisplay;
    [Tooltip("Optional: TMP field to display numeric typed count.")]
    [SerializeField] private TextMeshProUGUI charCountDisplay;
    [Tooltip("If >0, only show last N chars in typedTextDisplay.")]
    [SerializeField] private int maxVisibleChars = 256;

    [Tooltip("If true, use a fixed seed at OnStart for deterministic behavior (debug).")]
    [SerializeField] private bool useFixedRandomSeed = false;
    [Header("Behavior toggles")]
    [Tooltip("If true, Backspace will remove characters or count; default false by your request.")]
    [SerializeField] private bool allowBackspace = false;
    [Tooltip("If true, allow paste (Ctrl+V) - default false per your request.")]
    [SerializeField] private bool allowPaste = false;
    [Header("Input rules & filtering")]
    [Tooltip("If true, Spacebar counts as a character.")]
    [SerializeField] private bool countSpaces = true;
    [Tooltip("If non-empty, single-character input must match this regex to be accepted. Example: ^[A-Za-z0-9]$")]
    [SerializeField] private string allowedCharactersRegex = "";
    [Tooltip("Ignore non-printable keys (arrows, function keys, modifiers).")]
    [SerializeField] private bool ignoreNonPrintableKeys = true;
    [SerializeField] private int fixedSeed = 12345;
    [Tooltip("If true, holding a key will count only the initial down; release+press required to count again. Default true.")]
    [SerializeField] private bool countHoldAsSingle = true;

    [Header("Timing")]
    [Tooltip("Delay after microgame start before accepting input (seconds). Default 0 for immediate input.")]
    [SerializeField] private float preStartAcceptDelay = 0f;

    [Header("Debug")]
    [Tooltip("If true, log accepted characters & counts to console.")]
    [SerializeField] private bool showDebugLogs = false;

    // runtime
    private int ChrTargetAmount = 12;
    /// <summary>
    /// Rises only through AcceptCharacter, and is reset in OnStart and OnEnd.
    /// </summary>
    private int typedCount = 0;
    /// <summary>
    /// Holds the text to show. It can be trimmed or backspaced independently of typedCount.
    /// </summary>
    private string typedBuffer = "";
    private bool acceptingInput = false;
    private float acceptDelayAcc = 0f;
    /// <summary>
    /// Null means every character passes the filter.
    /// </summary>
    private Regex allowedRegex = null;

    // legacy edge detection
    private HashSet<KeyCode> legacyKeysThisFrame = new HashSet<KeyCode>();

    // ---------------- OnStart ----------------
    protected override void OnStart(DifficultyTier tier)
    {
        if (useFixedRandomSeed)
        {
            UnityEngine.Random.InitState(fixedSeed);
        }

        // compile regex if given
        if (!string.IsNullOrEmpty(allowedCharactersRegex))
        {
            try
            {
                // An invalid pattern falls to the catch below, and filtering is turned off rather
                // than every character being rejected.
                allowedRegex = new Regex(allowedCharactersRegex);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[Microgame_SpamThyCode] Invalid allowedCharactersRegex: " + ex.Message);
                allowedRegex = null;
            }
        }
        else
        {
            allowedRegex = null;
        }

        // set target based on tier
        switch (tier)
        {
            // Example: a configured target of 0 becomes 1. Otherwise typedCount 0 would satisfy
            // the win check on the first frame.
            case DifficultyTier.Flow: ChrTargetAmount = Mathf.Max(1, ChrTargetAmountFlow); break;
            case DifficultyTier.Grind: ChrTargetAmount = Mathf.Max(1, ChrTargetAmountGrind); break;
            case DifficultyTier.Crunch: ChrTargetAmount = Mathf.Max(1, ChrTargetAmountCrunch); break;
            default: ChrTargetAmount = Mathf.Max(1, ChrTargetAmountFlow); break;
        }

        winCondition = WinCondition.CompleteTask;

        // reset state
        typedCount = 0;
        typedBuffer = "";
        acceptingInput = false;
        acceptDelayAcc = 0f;
        legacyKeysThisFrame.Clear();
        

        // Shows an empty buffer and "0" before any key is pressed.
        UpdateDisplays();

        // Prepare to accept input after optional delay
        if (preStartAcceptDelay <= 0f)
        {
            // With a positive delay, OnUpdate enables input once the accumulated time reaches the
            // delay.
            acceptingInput = true;
        }
    }

    // ---------------- Update loop ----------------
    protected override void OnUpdate()
    {
        // isGameActive comes from the base class. Nothing is read or counted outside an active
        // game.
        if (isGameActive == false) return;

        if (!acceptingInput)
        {
            acceptDelayAcc += Time.deltaTime;
            // Example with a 0.5 s delay and 0.2 s frames: the accumulated time goes 0.2, 0.4,
            // 0.6. Input is enabled on the third frame and processed in that same frame, because
            // the check below reads the flag again.
            if (acceptDelayAcc >= preStartAcceptDelay) acceptingInput = true;
        }

        if (acceptingInput)
        {
            ProcessInput();
            UpdateDisplays();

            // Several keys in one frame can push the count past the target. The >= comparison
            // still wins, and return stops further work this frame.
            if (typedCount >= ChrTargetAmount)
            {
                ReportWin();
                return;
            }
        }
    }

    // ---------------- OnEnd ----------------
    protected override void OnEnd()
    {
        if (typedTextDisplay != null) typedTextDisplay.text = "";
        if (charCountDisplay != null) charCountDisplay.text = "";
        acceptingInput = false;
        typedBuffer = "";
        // Clearing here means a later OnStart begins from a blank slate even without its own
        // reset.
        typedCount = 0;
    }

    // ------------------------------------------------------------------
    // ProcessInput - routes to the new input system backend
    // ------------------------------------------------------------------
    private void ProcessInput()
    {
        ProcessInput_NewInputSystem();
    }

    // ------------------------------------------------------------------
    // LEGACY INPUT IMPLEMENTATION
    // ------------------------------------------------------------------
    private void ProcessInput_Legacy()
    {
        legacyKeysThisFrame.Clear();

        // letters a-z
        for (KeyCode kc = KeyCode.A; kc <= KeyCode.Z; kc++)
        {
            if (Input.GetKeyDown(kc))
            {
                legacyKeysThisFrame.Add(kc);
                TryAcceptLegacyKey(kc);
            }
        }

        // digits 0-9 top row
        for (KeyCode kc = KeyCode.Alpha0; kc <= KeyCode.Alpha9; kc++)
        {
            if (Input.GetKeyDown(kc))
            {
                legacyKeysThisFrame.Add(kc);
                TryAcceptLegacyKey(kc);
            }
        }

        // numpad digits
        for (KeyCode kc = KeyCode.Keypad0; kc <= KeyCode.Keypad9; kc++)
        {
            if (Input.GetKeyDown(kc))
            {
                legacyKeysThisFrame.Add(kc);
                TryAcceptLegacyKey(kc);
            }
        }

        // spacebar
        TryCatchLegacy(KeyCode.Space);

        // punctuation (common subset)
        TryCatchLegacy(KeyCode.Comma);
        TryCatchLegacy(KeyCode.Period);
        TryCatchLegacy(KeyCode.Slash);
        TryCatchLegacy(KeyCode.Backslash);
        TryCatchLegacy(KeyCode.Semicolon);
        TryCatchLegacy(KeyCode.Quote);
        TryCatchLegacy(KeyCode.LeftBracket);
        TryCatchLegacy(KeyCode.RightBracket);
        TryCatchLegacy(KeyCode.Minus);
        TryCatchLegacy(KeyCode.Equals);
        // backquote / tilde
        TryCatchLegacy(KeyCode.BackQuote);

        // Paste detection (Ctrl+V) blocking (default blocked)
        if (!allowPaste)
        {
            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.V))
            {
                // ignore paste; do nothing
            }
        }

        // Backspace: only if allowed
        if (allowBackspace && Input.GetKeyDown(KeyCode.Backspace))
        {
            if (typedBuffer.Length > 0) typedBuffer = typedBuffer.Substring(0, typedBuffer.Length - 1);
            // do not decrement typedCount; characters removed are display-only
        }
    }

    // try to accept legacy mapping for KeyCode -> single char
    private void TryCatchLegacy(KeyCode code)
    {
        // GetKeyDown fires only in the frame the key goes down, so a held key counts once.
        if (Input.GetKeyDown(code)) TryAcceptLegacyKey(code);
    }

    private void TryAcceptLegacyKey(KeyCode code)
    {
        // Repeats the acceptingInput check because this helper can be reached directly from the
        // key scans.
        if (!acceptingInput) return;

        // ignore non-printable keys if configured
        if (ignoreNonPrintableKeys && IsNonPrintableLegacy(code)) return;

        // convert KeyCode to char(s) — we only accept single printable characters in this path
        if (!TryMapLegacyKeyCodeToChar(code, out char c)) return;

        // filter spaces
        if (c == ' ' && !countSpaces) return;

        // if allowedRegex defined, match single-character string
        if (allowedRegex != null && !allowedRegex.IsMatch(c.ToString())) return;

        AcceptCharacter(c);
    }

    // best-effort mapping for legacy keys to a single char (not full-layout aware)
    private bool TryMapLegacyKeyCodeToChar(KeyCode kc, out char outChar)
    {
        outChar = '\0';

        // letters
        if (kc >= KeyCode.A && kc <= KeyCode.Z)
        {
            // Either Shift key or CapsLock reading as down selects uppercase.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.CapsLock);
            // Example: KeyCode.C is two past A, giving 'a' + 2 = 'c'.
            char baseC = (char)('a' + (kc - KeyCode.A));
            outChar = shift ? char.ToUpper(baseC) : baseC;
            return true;
        }

        // top-row digits
        if (kc >= KeyCode.Alpha0 && kc <= KeyCode.Alpha9)
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Example: Alpha5 gives idx 5, which maps to '5', or to '%' with Shift held.
            int idx = kc - KeyCode.Alpha0;
            // rudimentary shift mapping for top row (common keyboards)
            if (!shift)
            {
                outChar = (char)('0' + idx);
                return true;
            }
            else
            {
                // very common mapping for top-row shift symbols (US layout)
                switch (idx) {
                    case 1: outChar = '!'; return true;
                    case 2: outChar = '@'; return true;
                    case 3: outChar = '#'; return true;
                    case 4: outChar = '$'; return true;
                    case 5: outChar = '%'; return true;
                    case 6: outChar = '^'; return true;
                    case 7: outChar = '&'; return true;
                    case 8: outChar = '*'; return true;
                    case 9: outChar = '('; return true;
                    case 0: outChar = ')'; return true;
                }
            }
        }

        // numpad digits -> digits
        if (kc >= KeyCode.Keypad0 && kc <= KeyCode.Keypad9)
        {
            // Keypad digits ignore Shift and always map to '0'–'9'.
            int idx = kc - KeyCode.Keypad0;
            outChar = (char)('0' + idx);
            return true;
        }

        // space
        if (kc == KeyCode.Space) { outChar = ' '; return true; }

        // punctuation common
        switch (kc)
        {
            case KeyCode.Comma: outChar = ','; return true;
            case KeyCode.Period: outChar = '.'; return true;
            case KeyCode.Slash: outChar = '/'; return true;
            case KeyCode.Backslash: outChar = '\\'; return true;
            case KeyCode.Semicolon: outChar = ';'; return true;
            case KeyCode.Quote: outChar = '\''; return true;
            case KeyCode.LeftBracket: outChar = '['; return true;
            case KeyCode.RightBracket: outChar = ']'; return true;
            case KeyCode.Minus: outChar = '-'; return true;
            case KeyCode.Equals: outChar = '='; return true;
            case KeyCode.BackQuote: outChar = '`'; return true;
            // Keys not listed yield no character, and TryAcceptLegacyKey drops them.
            default: return false;
        }
    }

    private bool IsNonPrintableLegacy(KeyCode kc)
    {
        // arrows, function keys, modifiers, enter, escape, tab, etc.
        if (kc >= KeyCode.F1 && kc <= KeyCode.F15) return true;
        if (kc == KeyCode.UpArrow || kc == KeyCode.DownArrow || kc == KeyCode.LeftArrow || kc == KeyCode.RightArrow) return true;
        if (kc == KeyCode.LeftShift || kc == KeyCode.RightShift || kc == KeyCode.LeftControl || kc == KeyCode.RightControl || kc == KeyCode.LeftAlt || kc == KeyCode.RightAlt) return true;
        if (kc == KeyCode.Tab || kc == KeyCode.Escape || kc == KeyCode.Return || kc == KeyCode.KeypadEnter) return true;
        return false;
    }

    // ------------------------------------------------------------------
    // NEW INPUT SYSTEM IMPLEMENTATION
    // ------------------------------------------------------------------
    private void ProcessInput_NewInputSystem()
    {
        // Without a keyboard device, nothing is counted and the game cannot be won.
        if (Keyboard.current == null) return; // no keyboard device

        // Paste detection shortcut: Ctrl + V - we block pasting (default)
        if (!allowPaste)
        {
            // Returning here skips every key for this frame, including any other key pressed
            // alongside.
            if (Keyboard.current.ctrlKey != null && Keyboard.current.ctrlKey.isPressed &&
                Keyboard.current.vKey != null && Keyboard.current.vKey.wasPressedThisFrame)
            {
                // ignore paste - do not change typedCount
                return;
            }
        }

        // Backspace, when allowed, trims the shown text as the legacy path does; typedCount stays.
        if (allowBackspace && Keyboard.current.backspaceKey.wasPressedThisFrame && typedBuffer.Length > 0)
            typedBuffer = typedBuffer.Substring(0, typedBuffer.Length - 1);

        // Use allKeys to iterate (works across layouts)
        ReadOnlyArray<KeyControl> keys = Keyboard.current.allKeys;
        for (int i = 0; i < keys.Count; i++)
        {
            KeyControl kc = keys[i];
            if (kc == null) continue;
            if (!kc.wasPressedThisFrame) continue; // count down edge

            // ignore non-printable keys if configured
            if (ignoreNonPrintableKeys && IsNonPrintableKeyControl(kc)) continue;

            // Map via displayName to single char in a best-effort manner.
            string name = kc.displayName;
            if (string.IsNullOrEmpty(name)) continue;

            // handle space explicitly
            if (name.Equals("Space", System.StringComparison.OrdinalIgnoreCase) || name.Equals("Spacebar", System.StringComparison.OrdinalIgnoreCase))
            {
                if (countSpaces)
                {
                    AcceptCharacter(' ');
                }
                continue;
            }

            // If displayName is single printable character like "A" or "," or "!"
            if (name.Length == 1)
            {
                // determine character (respect shift)
                char raw = name[0];
                // If shift is pressed and the key is a letter, convert to upper manually
                bool shift = (Keyboard.current.leftShiftKey != null && Keyboard.current.leftShiftKey.isPressed) ||
                             (Keyboard.current.rightShiftKey != null && Keyboard.current.rightShiftKey.isPressed);

                if (char.IsLetter(raw))
                {
                    // Only the two Shift keys decide case in this path. CapsLock is not read.
                    if (shift) raw = char.ToUpper(raw);
                    else raw = char.ToLower(raw);
                }

                // space char check
                if (raw == ' ' && !countSpaces) continue;

                // allowedRegex filters
                if (allowedRegex != null && !allowedRegex.IsMatch(raw.ToString())) continue;

                AcceptCharacter(raw);
                continue;
            }

            // otherwise, try to map common display names to printable chars
            string lower = name.ToLowerInvariant();
            // Multi-character names such as "comma" are lowercased and looked up. Names not found,
            // such as "enter" or "backspace", are skipped.
            if (TryMapDisplayNameToChar(lower, out char mapped))
            {
                if (mapped == ' ' && !countSpaces) continue;
                if (allowedRegex != null && !allowedRegex.IsMatch(mapped.ToString())) continue;
                AcceptCharacter(mapped);
                continue;
            }

            // else skip (function keys, arrows, modifiers)
        }
    }

    // Map lower-case display names to desired single char representation
    private bool TryMapDisplayNameToChar(string nameLower, out char ch)
    {
        // Keys are the lowercased display names. Callers must lowercase before the lookup.
        ch = '\0';
        switch (nameLower)
        {
            case "comma": ch = ','; return true;
            case "period": ch = '.'; return true;
            case "slash": ch = '/'; return true;
            case "backslash": ch = '\\'; return true;
            case "semicolon": ch = ';'; return true;
            case "quote": ch = '\''; return true;
            case "left bracket": ch = '['; return true;
            case "right bracket": ch = ']'; return true;
            case "minus": ch = '-'; return true;
            case "equals": ch = '='; return true;
            case "backquote": ch = '`'; return true;
            case "space": ch = ' '; return true;
            default: return false;
        }
    }

    // Decide non-printable keys we should ignore (function keys, arrows, modifiers)
    private bool IsNonPrintableKeyControl(KeyControl kc)
    {
        string name = kc.displayName;
        // A key with no name is treated as non-printable, so it is skipped.
        if (string.IsNullOrEmpty(name)) return true; // unknown => ignore

        // function keys and modifiers usually show long names or special words
        if (name.Length > 1)
        {
            // common known names that are printable despite being multi-char
            // We'll blacklist names that contain "Arrow", "Shift", "Control", "Alt", "F1", etc.
            string low = name.ToLowerInvariant();
            // This list mirrors the multi-character names TryMapDisplayNameToChar converts, so
            // those keys are never filtered out here.
            if (low == "space" || low == "comma" || low == "period" || low == "slash" || low == "semicolon" || low == "quote" ||
                low == "left bracket" || low == "right bracket" || low == "minus" || low == "equals" || low == "backquote")
            {
                return false;
            }
            // Substring tests: "left shift" and "f1" return true. Any other multi-character name
            // that contains "f" also returns true.
            if (low.Contains("shift") || low.Contains("control") || low.Contains("alt") || low.Contains("arrow") || low.Contains("f"))
                return true;
        }

        // Other multi-character names are reported as printable, but the mapping step still drops
        // them unless they are in its table.
        return false;
    }

    // ------------------------------------------------------------------
    // Common accept handler
    // ------------------------------------------------------------------
    private void AcceptCharacter(char c)
    {
        // Appending creates a new string each time. Characters go in the order their keys appear
        // in allKeys or in the scan.
        typedBuffer += c.ToString();
        // trim visible buffer
        if (maxVisibleChars > 0 && typedBuffer.Length > maxVisibleChars)
        {
            // Keeps the newest characters. With a limit of 256 and a length of 257, the first
            // character is dropped.
            typedBuffer = typedBuffer.Substring(typedBuffer.Length - maxVisibleChars);
        }

        // Counts every accepted character, regardless of trimming or later backspaces.
        typedCount++;

        if (showDebugLogs) Debug.Log($"[SpamThyCode] Accepted char '{c}' (total {typedCount}).");
    }

    // ------------------------------------------------------------------
    // Display updater
    // ------------------------------------------------------------------
    private void UpdateDisplays()
    {
        if (typedTextDisplay != null) typedTextDisplay.text = typedBuffer;
        // Both displays are optional. A null field is simply not updated.
        if (charCountDisplay != null) charCountDisplay.text = typedCount.ToString();
    }
}
