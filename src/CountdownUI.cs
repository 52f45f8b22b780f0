/*
 * Creates a canvas with its text on the first Show and reuses it afterwards. Hide only deactivates
 * that object. UpdateTime writes nothing until Show has created the text.
 */
using System;
using TMPro;
using UnityEngine;

namespace MivaDor;

/// <summary>
/// The time left of a possession, as m:ss on the possessed player's screen.
/// </summary>
internal sealed class CountdownUI
{
    private GameObject _canvas;
    private TextMeshProUGUI _text;

    internal void Show()
    {
        if (!_canvas)
        {
            _canvas = new GameObject("MivaDor.Countdown");
            _canvas.AddComponent<Canvas>();
            _text = _canvas.AddComponent<TextMeshProUGUI>();
        }
        _canvas.SetActive(true);
    }

    internal void UpdateTime(float seconds)
    {
        // Rounds up, so 59.2 seconds shows 1:00 and 125 shows 2:05.
        int whole = (int)Math.Ceiling(seconds);
        if (_text)
            _text.text = $"{whole / 60}:{whole % 60:00}";
    }

    internal void Hide()
    {
        if (_canvas)
            _canvas.SetActive(false);
    }
}
