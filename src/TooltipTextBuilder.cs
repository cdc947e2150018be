/*
 * Keeps one host overlay holding the same text under both the description and pickup tokens, built
 * by HeadshotLogic.BuildDescriptionText from a stack count. Refresh rebuilds the text only when
 * the count changes or the previous call failed, and replaces the old overlay. Dispose removes the
 * overlay that is current.
 */
using System;
using System.Collections.Generic;

namespace Headshot {
    public sealed class TooltipTextBuilder : IDisposable {
        private readonly IOverlayHost _host;
        private readonly string _descriptionToken;
        private readonly string _pickupToken;
        private readonly string _language;

        private IOverlayHandle _overlay;
        private bool _lastCallFailed;
        private string _lastText;
        /// <summary>
        /// int.MinValue means no refresh has succeeded yet, and LastStacks reports that as -1.
        /// </summary>
        private int _lastStacks = int.MinValue;

        public TooltipTextBuilder(IOverlayHost host, string descriptionToken, string pickupToken, string language = null) {
            if (host == null) {
                throw new ArgumentNullException(nameof(host));
            }

            if (string.IsNullOrEmpty(descriptionToken)) {
                throw new ArgumentNullException(nameof(descriptionToken));
            }

            if (string.IsNullOrEmpty(pickupToken)) {
                throw new ArgumentNullException(nameof(pickupToken));
            }

            _host = host;
            _descriptionToken = descriptionToken;
            _pickupToken = pickupToken;
            _language = language;
        }

        public string LastText => _lastText;

        public int LastStacks => _lastStacks == int.MinValue ? -1 : _lastStacks;

        public bool HasOverlay => _overlay != null;

        // Returns the rendered string on success, null when guarded (same stacks, no failure) or when the overlay call fails.
        public string Refresh(int stacks) {
            // A call is skipped only after a success with the same count, so a failed count is
            // retried on the next call.
            if (!_lastCallFailed && stacks == _lastStacks) {
                return null;
            }

            string text = HeadshotLogic.BuildDescriptionText(stacks, _language);
            var tokens = new Dictionary<string, string> {
                { _descriptionToken, text },
                { _pickupToken, text }
            };

            try {
                // Removing first keeps at most one overlay. If Remove throws, _overlay stays set
                // and the next call tries again. If AddOverlay throws, _overlay is left null.
                if (_overlay != null) {
                    _overlay.Remove();
                    _overlay = null;
                }

                _overlay = _host.AddOverlay(tokens, _language);
                _lastStacks = stacks;
                _lastCallFailed = false;
                _lastText = text;
                return text;
            } catch (Exception) {
                // _lastStacks and _lastText keep their last successful values, so the next call is
                // not skipped.
                _lastCallFailed = true;
                return null;
            }
        }

        public void Dispose() {
            if (_overlay != null) {
                try {
                    _overlay.Remove();
                } catch (Exception) {
                    // Best-effort cleanup; ignore already-removed handles.
                }

                // This is cleared even when Remove threw, so a second Dispose does nothing.
                _overlay = null;
            }
        }
    }
}
