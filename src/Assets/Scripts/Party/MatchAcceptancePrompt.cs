/*
 * Polls a match offer every 750 ms for at most 100 seconds and maps its phase to a
 * MatchAcceptanceResult. Accepted connects, and Canceled gives Requeued or Declined according to
 * the offer's Requeue flag. After the first offer read it submits Ready once. In the Accepting
 * phase it shows a popup a single time, and Accept, Decline or closing the popup starts one
 * decision write, which the next poll awaits. The finally block waits for any pending write,
 * ignoring its errors, and closes the popup if it was shown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PlayFab.MultiplayerModels;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    public static class MatchAcceptancePrompt
    {
        public static async Task<MatchAcceptanceResult> Run(string matchId, CancellationToken cancellation)
        {
            PitchFireBackendService backend = PitchFireBackendService.Instance;
            bool shown = false;
            bool ready = false;
            string decision = null;
            // decisionWrite is started from a popup callback. sent is set once that write has been
            // awaited, so the loop awaits it only once.
            Task decisionWrite = null;
            string sent = null;
            DateTime timeout = DateTime.UtcNow.AddSeconds(100);
            try
            {
                while (DateTime.UtcNow < timeout)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Awaiting here lets a failed decision submission throw out of Run.
                    if (decisionWrite != null && sent == null) { await decisionWrite; sent = decision; }
                    MatchOffer offer = await backend.ReadMatchOfferAsync(matchId, cancellation);
                    if (offer != null)
                    {
                        if (offer.Phase == "Accepted") return MatchAcceptanceResult.Connect;
                        if (offer.Phase == "Canceled") return offer.Requeue ? MatchAcceptanceResult.Requeued : MatchAcceptanceResult.Declined;
                        if (!ready) { await backend.SubmitMatchDecisionAsync(matchId, "Ready", cancellation); ready = true; }
                        if (offer.Phase == "Accepting")
                        {
                            if (!shown)
                            {
                                if (PopupManager.Instance == null) throw new InvalidOperationException("Match confirmation UI is unavailable");
                                PopupManager.Popup_Show(new PopupContent("MATCH FOUND", "", false, Accept, Decline) { YesLabel = "ACCEPT", NoLabel = "DECLINE", KeepOpenOnChoice = true });
                                shown = true;
                            }
                            // Only the first choice counts, and the buttons are disabled at once.
                            // The popup callbacks and the loop share the decision and
                            // decisionWrite locals.
                            void Decide(string value)
                            {
                                if (decision != null) return;
                                decision = value;
                                PopupManager.SetChoicesInteractable(false);
                                decisionWrite = backend.SubmitMatchDecisionAsync(matchId, value, cancellation);
                            }
                            void Accept() => Decide("Accept");
                            void Decline() => Decide("Decline");
                            // Closing the popup without choosing is treated as a decline.
                            if (shown && !PopupManager.IsOpen && decision == null) Decide("Decline");
                            // Clamped at zero, so a deadline of 1,000 with now at 1,010 shows 0s.
                            int remaining = (int)Math.Max(0, offer.DeadlineUtc - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                            PopupManager.UpdateDescription($"{offer.Accepted}/{offer.Total} PLAYERS ACCEPTED\n" +
                                (decision == "Accept" ? $"Accepted — waiting for players ({remaining}s)" : $"Accept within {remaining}s"));
                        }
                    }
                    await Task.Delay(750, cancellation);
                }
                throw new TimeoutException("Match confirmation timed out. Please search again.");
            }
            finally
            {
                // Errors from the pending write are swallowed here so they do not replace the
                // returned result or the exception already in flight.
                if (decisionWrite != null) { try { await decisionWrite; } catch { } }
                if (shown) PopupManager.Popup_Close();
            }
        }
    }
}
