/*
 * Refreshes the match HUD from the simulation, the network session, the selection and the alerts,
 * pushing text, bars, visibility and positions into UI Toolkit elements once per call. Several
 * views (AI overlay, alerts, group chips, production dock) build a signature string from what they
 * would show, and rebuild their child elements only when it differs from the stored one; otherwise
 * they update the existing elements in place. World and screen points are turned into UI positions
 * by dividing pixel coordinates by _uiHost.Scale and flipping y, because screen y grows upward.
 * The minimap pointer handlers turn local pointer positions into world points through
 * MinimapWorld, then either move the camera rig or send an order through the selection. The
 * research helpers append cells to the shared _cells grid list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using WarOfTimes.Data;
using WarOfTimes.Math;
using WarOfTimes.Net;
using WarOfTimes.AI;
using WarOfTimes.Presentation.Settings;
using WarOfTimes.Presentation.UI;
using WarOfTimes.Presentation.World;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Buildings;
using WarOfTimes.Sim.Combat;
using WarOfTimes.Sim.Economy;

namespace WarOfTimes.Presentation.Match
{
    public sealed partial class MatchRunner : MonoBehaviour
    {
        /// <summary>
        /// Shows one text block for each player that has both an AI and AI text, and only while the
        /// overlay is on. The blocks are recreated only when that set of players changes; their
        /// text is refreshed on every call.
        /// </summary>
        private void UpdateAiOverlay()
        {

            bool show = _aiOverlay && _ai != null && _aiText != null;
            Ui.Show(_aiBox, show);
            if (!show) return;
            // The signature is the qualifying player indices, each followed by a separator. For
            // players 0 and 2 it is "0", separator, "2", separator, so adding or losing an AI
            // changes it.
            var sig = new System.Text.StringBuilder();
            for (int p = 0; p < _ai.Length; p++)
                if (_ai[p] != null && _aiText[p] != null) sig.Append(p).Append('\x1');
            string s = sig.ToString();
            if (s != _aiSig)
            {
                _aiSig = s;
                _aiBox.Clear();
                for (int p = 0; p < _ai.Length; p++)
                    if (_ai[p] != null && _aiText[p] != null)
                        Ui.Text("", "ai-block", _aiBox).userData = p;
            }
            // The cast to Label holds because every child of _aiBox is created by the rebuild
            // above.
            foreach (VisualElement b in _aiBox.Children())
                Ui.Set((Label)b, _aiText[(int)b.userData]);
        }
        /// <summary>
        /// Everything in the middle of the screen that tells the player why
        /// nothing is happening: still reconnecting, waiting on one player, a
        /// repair in progress; and a note on top after a rejoin or a repaired desync.
        /// </summary>
        private void UpdateNotices(Vector2 size)
        {
            // Both stay null unless a case below sets them, and a null centre hides the whole
            // centre box.
            string centre = null, centreSub = null;
            // A waiting message takes priority over every session message below.
            string waiting = WaitingText();
            if (waiting != null)
            {
                centre = waiting;
            }
            else if (_mode == Mode.Live && _session != null)
            {
                if (_session.IsMigrating)
                {
                    int cand = _session.MigrationCandidate;
                    // A negative candidate gives the generic text. Otherwise the candidate is
                    // shown 1-based, so candidate 2 reads "P3", and the local player is told they
                    // are taking over.
                    centre = cand < 0 ? "The host left: reconnecting..."
                           : cand == LocalPlayer ? "The host left: you are taking over the match..."
                           : "The host left: reconnecting to P" + (cand + 1) + "...";
                    if (_session.IsAwaitingMajority)
                        centreSub = "Waiting for the host to come back: " + _session.MajorityHere + " of "
                                  + _session.MajorityNeeded + " needed players here  (" + _session.HoldLeftMs / 1000 + " s left)";
                }
                else if (_session.State == LockstepSession.SessionState.Running)
                {
                    switch (_session.Waiting)
                    {
                        case LockstepSession.WaitReason.Players:
                            // The half-second grace means a stall shorter than 0.5 s shows nothing
                            // at all.
                            if (_stalledFor > 0.5f) centre = "Waiting for player...";
                            break;
                        case LockstepSession.WaitReason.Paused:
                            centre = _session.IsHost ? "Paused  (" + K(GameAction.Pause) + " to resume)" : "Paused by the host";
                            break;
                        case LockstepSession.WaitReason.Recovering:
                            // Chunk progress is shown only on a non-host that knows how many
                            // chunks to expect; the host and an unknown total get the plain text.
                            centre = _session.SnapshotChunksTotal > 0 && !_session.IsHost
                                   ? "Repairing a desync: receiving the host's game " + _session.SnapshotChunksReceived + "/" + _session.SnapshotChunksTotal
                                   : "Repairing a desync...";
                            break;
                    }
                    // The assignments here run after the wait reason on purpose: host silence over
                    // 1.5 s overrides it, and catching up after a rejoin overrides both.
                    if (!_session.IsHost && _session.HostQuietMs >= 1500)
                        centre = "Host not responding (" + (_session.HostQuietMs / 1000f).ToString("0.0") + " s)...";
                    if (_session.IsCatchingUp)
                        centre = "Rejoining: catching up, turn " + _sim?.Turn + " of " + (_session.LatestConfirmedTurn + 1);
                }
            }
            Ui.Show(_centre, centre != null);
            if (centre != null)
            {
                Ui.Set(_centreText, centre);
                Ui.Show(_centreSub, centreSub != null);
                if (centreSub != null) Ui.Set(_centreSub, centreSub);
            }
            string top = null;
            // Each top notice lasts 6 s of unscaled time. If both apply, the repair notice wins
            // because it is assigned second.
            if (Time.unscaledTime - _rejoinedAt < 6f) top = "Rejoined: your base is yours again";
            if (Time.unscaledTime - _repairedAt < 6f) top = "Desync at turn " + _session?.DesyncTurn + " repaired (" + _repairs + " so far); dump in Documents/War of Times/Desyncs";
            Ui.Show(_topNotice, top != null);
            if (top != null) Ui.Set(_topNotice, top);
        }
        /// <summary>
        /// The map in the corner: size it from the screen, keep the alerts above
        /// the selection panel, and draw the map, the view box and the pings.
        /// </summary>
        private void UpdateMinimap(Vector2 size)
        {
            // A height of 1080 gives 324; 600 gives 180, clamped up to 200; 1440 gives 432,
            // clamped down to 340. The result is rounded to whole pixels.
            float want = Mathf.Round(Mathf.Clamp(size.y * 0.30f, 200f, 340f));
            // The style is written only when the size really changes, and _minimapSize keeps the
            // value MinimapWorld uses for its mapping.
            if (!Mathf.Approximately(want, _minimapSize))
            {
                _minimapSize = want;
                _minimapEl.style.width = want;
                _minimapEl.style.height = want;
            }
            // Keep the alerts clear of the selection panel docked at the bottom.
            float panelH = _selPanel.resolvedStyle.height;
            // The height is NaN before layout resolves. In that case, or while the panel is
            // hidden, only the 8 px margin is used.
            float dockH = (float.IsNaN(panelH) || _selPanel.resolvedStyle.display == DisplayStyle.None) ? 8f : panelH + 8f;

            _alertBox.style.bottom = dockH + 10f;
            _minimap.Refresh(_sim, LocalPlayer, _selection?.Selected);

            Texture2D tex = _minimap.Texture;
            // The background is reassigned only when the minimap hands back a different texture
            // object.
            if (_minimapEl.resolvedStyle.backgroundImage.texture != tex)
                _minimapEl.style.backgroundImage = new StyleBackground(tex);

            // The view box texture is reassigned and repainted only when UpdateView returns true,
            // and only when there is a camera.
            if (viewCamera != null && _minimap.UpdateView(Mathf.RoundToInt(want), viewCamera, _rig.Focus.y))
            {
                _minimapView.style.backgroundImage = new StyleBackground(_minimap.ViewTexture);
                _minimapView.MarkDirtyRepaint();
            }
            // The ping layer is repainted only while pings exist.
            if (_minimap.HasPings) _minimapPings.MarkDirtyRepaint();
        }
        /// <summary>Where on the map a point inside the minimap lies in the world.</summary>
        private Vector3 MinimapWorld(Vector2 local)
        {
            // The minimap is square, so the same stored size is used on both axes.
            return _minimap.ToWorld(local, new Vector2(_minimapSize, _minimapSize));
        }
        private void OnMinimapDown(PointerDownEvent e)
        {
            // Only the left button starts anything here; right clicks are handled on release in
            // OnMinimapUp.
            if (_minimap == null || e.button != 0) return;
            Vector3 world = MinimapWorld(e.localPosition);

            // An armed command goes to the minimap too, wherever the cursor is.
            if (_selection != null && _selection.AttackArmed)
            {
                _selection.OrderMoveToWorld(world);
            }
            else
            {
                _minimapDragging = true;
                // Capturing the pointer keeps move and up events arriving here even after the
                // cursor leaves the minimap, so the drag can end cleanly.
                _minimapEl.CapturePointer(e.pointerId);
                // The camera keeps its distance and yaw; only its focus jumps to the clicked
                // point.
                _rig.SnapTo(world, _rig.Distance, _rig.Yaw);
            }
            // Stopping propagation keeps parent elements from also handling this click.
            e.StopPropagation();
        }

        private void OnMinimapMove(PointerMoveEvent e)
        {
            if (!_minimapDragging || _minimap == null) return;
            // While dragging, each move re-centres the camera on the point under the pointer.
            _rig.SnapTo(MinimapWorld(e.localPosition), _rig.Distance, _rig.Yaw);
        }

        private void OnMinimapUp(PointerUpEvent e)
        {
            // A left release ends a drag and frees the captured pointer. A left release with no
            // drag does nothing.
            if (_minimapDragging && e.button == 0)
            {
                _minimapDragging = false;
                _minimapEl.ReleasePointer(e.pointerId);
            }
            else if (e.button == 1 && _selection != null && _minimap != null)
            {
                // Right-clicking the minimap orders there, in any mode.
                _selection.OrderMoveToWorld(MinimapWorld(e.localPosition));
            }
        }
        /// <summary>
        /// The general as a piece of the HUD rather than a line of text: status,
        /// how much life he has, and the button to bring him back.
        /// </summary>
        private void UpdateCommandStatus()
        {
            int me = LocalPlayer;
            // With no local player, or after defeat, it returns early and leaves the HUD as it
            // was.
            if (me < 0 || _sim.Player(me).Defeated) return;
            GeneralSystem gs = _sim.Generals;

            string status;
            bool canRevive = false;
            float hp = 0f;

            // The checks run in order: alive, being revived, dead, then none. hp stays 0 unless
            // the General is alive, so the bar shows empty otherwise.
            if (gs.IsAlive(me))
            {
                int u = gs.UnitOf(me);
                hp = _sim.Combat.HpFraction(u).ToFloat();
                status = "General  " + Mathf.CeilToInt(_sim.Combat.Hp(u).ToFloat()) + "/" + _sim.Combat.MaxHp(u) + " HP";
            }
            else if (gs.IsReviving(me))
            {
                status = "General: being revived at the capital";
            }
            else if (gs.IsDead(me))
            {
                float left = gs.ReviveSecondsLeft(me).ToFloat();
                canRevive = gs.CanRevive(me);
                // For example, 3.2 s left reads "revive in 4 s". At zero, the text depends on
                // whether CanRevive found a capital.
                status = left > 0f ? "General fell: revive in " + Mathf.CeilToInt(left) + " s"
                       : canRevive ? "General fell" : "General fell: no capital to revive him at";
            }
            else
            {
                status = "No General";
            }
            _generalTip = status;

            Ui.SetBar(_generalBar, hp, HealthColour(hp));
            // The down class is toggled on whenever the General is not alive, reviving and dead
            // alike.
            _generalChip.EnableInClassList("armybar__general--down", !gs.IsAlive(me));

            // The revive button is offered only in live play, never while spectating, and only
            // when a revive is possible.
            bool showRevive = canRevive && _mode == Mode.Live && !Spectating;
            Ui.Show(_reviveButton, showRevive);
            if (showRevive)
            {
                Cost rc = _sim.UnitCost(me, _sim.Data.Combat.General.Unit);
                _reviveTip = CostCard("Revive the General", "", rc, _sim.Player(me),
                    "He comes back at your capital");
                // The button stays visible but disabled while the player cannot afford the
                // General's unit cost.
                _reviveButton.SetEnabled(_sim.Player(me).CanAfford(rc));
            }

            if (_sim.Player(me).CapitalLost)
            {
                // The grace time is shown as minutes and seconds: 125 s reads "2:05".
                int g = Mathf.CeilToInt(_sim.Outcome.GraceSecondsLeft(me).ToFloat());
                Ui.Show(_capitalLost, true);
                Ui.Set(_capitalLost, "Capital lost! Retake it or make another town centre your capital: " + (g / 60) + ":" + (g % 60).ToString("00"));
            }
            else Ui.Show(_capitalLost, false);
        }
        /// <summary>
        /// A bar floating over each building that is being taken over, so the
        /// progress is visible without selecting it. Shown for your own buildings
        /// and for any the player can see right now, but not where the fog hides
        /// it: that would be telling you a position.
        /// </summary>
        private void UpdateCaptureBars()
        {
            // With no local player (me below zero), the ownership and vision test below is
            // skipped, so every capture in progress is shown.
            int me = LocalPlayer;
            int used = 0;
            float ui = _uiHost.Scale;
            for (int i = 0; i < _sim.Buildings.Count; i++)
            {
                Building b = _sim.Buildings[i];
                // Only living buildings with a capturing player and some progress get a bar.
                if (!b.Alive || b.CapturingPlayer < 0 || b.CaptureProgress <= Fix64.Zero) continue;
                // Vision is checked at the tile at the building's centre.
                if (me >= 0 && b.Owner != me && !_sim.Vision.IsVisible(me, _sim.Map.Index(b.X + b.Size / 2, b.Y + b.Size / 2))) continue;

                // The bar floats higher over bigger buildings: 5 plus the size in world units.
                Vector3 at = _buildings.CentreOf(b.X, b.Y, b.Size) + Vector3.up * (5 + b.Size);
                Vector3 screen = viewCamera.WorldToScreenPoint(at);
                // A point behind the camera has z at or below zero and gets no bar.
                if (screen.z <= 0f) continue;

                // The pool only grows. Each new bar is built once, with the heading at index 0 and
                // the bar at index 1, and bars left unused this call are hidden afterwards.
                if (used >= _captureBars.Count)
                {
                    var bar = Ui.El("capture", _worldLayer);
                    Ui.Ignore(bar);
                    Ui.Ignore(Ui.Text("Capturing", "small-heading", bar));
                    Ui.Ignore(Ui.Bar(null, bar));
                    _captureBars.Add(bar);
                }
                VisualElement e = _captureBars[used++];
                Ui.Show(e, true);
                // The 60 and 26 offsets place the element over the point; y is flipped because
                // screen y grows upward.
                e.style.left = screen.x / ui - 60f;
                e.style.top = (Screen.height - screen.y) / ui - 26f;
                // e[1] is the bar made at creation; the fill is the capturing player's team
                // colour.
                Ui.SetBar(e[1], b.CaptureProgress.ToFloat(), TeamColours.For(b.CapturingPlayer));
            }
            HideCaptureBars(used);
        }

        private void HideCaptureBars(int from)
        {
            // Hides every pooled bar from the given index on, so a pool of 5 with 2 used hides
            // bars 2 to 4.
            for (int i = from; i < _captureBars.Count; i++) Ui.Show(_captureBars[i], false);
        }
        /// <summary>The rubber band: the rectangle drawn while box-selecting.</summary>
        private void UpdateSelectionBox()
        {
            bool show = _mode == Mode.Live && _selection != null && _selection.IsBoxing;
            Ui.Show(_selBox, show);
            if (!show) return;
            Rect b = _selection.BoxRect;
            float ui = _uiHost.Scale;
            _selBox.style.left = b.xMin / ui;
            // BoxRect is in screen pixels with y upward, so the top edge comes from yMax flipped
            // against the screen height.
            _selBox.style.top = (Screen.height - b.yMax) / ui;
            _selBox.style.width = b.width / ui;
            _selBox.style.height = b.height / ui;
        }

        /// <summary>
        /// A reused list, cleared on each call.
        /// </summary>
        private readonly List<Alerts.Alert> _shownAlerts = new List<Alerts.Alert>();
        /// <summary>
        /// Where things are happening to you right now. Newest on top because you
        /// are about to go and look at it; each fades out on its own, so the list
        /// never shouts forever. Clicking one is how you get there.
        /// </summary>
        private void UpdateAlerts()
        {
            _shownAlerts.Clear();
            var sig = new System.Text.StringBuilder();
            // Walks from the newest alert back, keeps at most six, and skips any older than 12 s.
            for (int i = _alerts.Recent.Count - 1; i >= 0 && _shownAlerts.Count < 6; i--)
            {
                Alerts.Alert a = _alerts.Recent[i];
                if (Time.unscaledTime - a.Time > 12f) continue;
                _shownAlerts.Add(a);
                // The signature holds each shown alert's time and text, so the rows rebuild only
                // when an alert arrives or ages out.
                sig.Append(a.Time).Append(a.Text).Append('\x1');
            }
            string s = sig.ToString();
            if (s != _alertSig)
            {
                _alertSig = s;
                _alertBox.Clear();
                foreach (Alerts.Alert a in _shownAlerts)
                {
                    // The row's click handler captures this position and snaps the camera there at
                    // the current distance and yaw.
                    Vector3 look = a.At;
                    var row = new Button(() => _rig.SnapTo(look, _rig.Distance, _rig.Yaw)) { focusable = false, text = "" };
                    row.RemoveFromClassList(Button.ussClassName);
                    row.AddToClassList("alert");
                    row.style.borderLeftColor = a.Colour;
                    Ui.Ignore(Ui.Text(FormatTime(a.Turn), "alert__time", row));
                    var text = Ui.Text(a.Text, null, row);
                    Ui.Ignore(text); text.style.color = Color.Lerp(a.Colour, Color.white, 0.35f);
                    // The alert's time is kept on the row so the fade below can work out its age.
                    row.userData = a.Time;
                    _alertBox.Add(row);
                }
            }
            foreach (VisualElement el in _alertBox.Children())
                el.style.opacity = Mathf.Clamp01((12f - (Time.unscaledTime - (float)el.userData)) / 3f);
        }

        // -- the army bar: who is out there, at a glance ---------------------

        /// <summary>
        /// Counts first, so the bar rebuilds only when a number actually changes;
        /// then chips for the nine control groups.
        /// </summary>
        private void UpdateArmyBar()
        {
            // CountGroups fills _armyTally with one count per army button.
            _selection.CountGroups(_sim, _armyTally);
            bool military = false, worker = false;
            for (int k = 0; k < _armyButtons.Length; k++)
            {
                Ui.Set(_armyCounts[k], _armyTally[k].ToString());
                Ui.Show(_armyButtons[k], _armyTally[k] > 0);
                // Indices below UnitGroup.Workers count as military and the rest as workers. The
                // divider shows only when both kinds are on the bar.
                if (_armyTally[k] > 0) { if (k < (int)UnitGroup.Workers) military = true; else worker = true; }
            }
            Ui.Show(_armyDivider, military && worker);

            var sig = new System.Text.StringBuilder();
            UnitWorld units = _sim.Units;
            int n = _sim.Data.Units.Count;
            int[] kinds = new int[n];

            // The top type in a group, and its size, for every group that has any,
            // in slot order because that is the only order anyone can remember.
            // Counted by kind straight off the flat unit array rather than by
            // allocating an array per slot: this runs while the pointer moves.
            var chips = new List<(int slot, int kind, int count)>();
            // Control groups are numbered 1 to 9. kinds is zeroed for each group and indexed by
            // unit kind.
            for (int g = 1; g <= 9; g++)
            {
                IReadOnlyList<int> group = _selection.ControlGroup(g);
                Array.Clear(kinds, 0, n);
                int alive = 0, kind = -1;
                foreach (int id in group)
                {
                    if (!units.Alive[id]) continue;
                    alive++;
                    int k = units.Kind[id];
                    kinds[k]++;
                    // The kind with the highest count wins, and ties go to the lower kind index.
                    // With counts kind 3 at 2 and kind 1 at 2, kind 1 is chosen.
                    if (kind < 0 || kinds[k] > kinds[kind] || kinds[k] == kinds[kind] && k < kind) kind = k;
                }
                // Groups whose units are all dead get no chip.
                if (alive == 0) continue;
                chips.Add((g, kind, alive));
                sig.Append(g).Append(':').Append(kind).Append(':').Append(alive).Append(',');
            }
            string s = sig.ToString();
            // It returns before rebuilding when no slot, top kind or alive count has changed.
            if (s == _chipSig) return;
            _chipSig = s;
            _groupChips.Clear();
            Ui.Show(_groupChips, chips.Count > 0);
            if (chips.Count > 0)
                Ui.Text("Groups", "hint armybar__label", _groupChips);

            foreach (var c in chips)
            {
                // Copied into locals so the click and tip lambdas capture this chip's values.
                int slot = c.slot, kind = c.kind, count = c.count;
                // Clicking a chip recalls its group; Shift adds it to the selection.
                Button b = Ui.IconBtn(_sim.Data.Units[kind].Id, count.ToString(),
                    () => _selection.RecallGroup(slot, Shift),
                    "armybar__btn armybar__chip", _groupChips);
                // The slot number goes in front of the icon and ignores picking, so clicks land on
                // the button itself.
                b.Insert(0, Ui.Text(slot.ToString(), "armybar__num"));
                b[0].pickingMode = PickingMode.Ignore;
                string what = _sim.Data.Units[kind].Name;
                _uiHost.Tip(b, () => new TipCard
                {
                    Title = "Group " + slot,
                    Key = slot.ToString(),
                    Body = count + " units, mostly " + what,
                    Note = "Shift: add  ·  twice: the camera jumps there  ·  Ctrl+" + slot + ": save the selection here",
                });
            }
        }

        /// <summary>
        /// The placement banner and the short-lived selection notice, kept above
        /// whichever of the bottom panels is taller.
        /// </summary>
        private void UpdateBanner()
        {
            // Math.Max returns NaN when either height is NaN, so an unresolved layout falls back
            // to 160 px.
            float dockH = System.Math.Max(_selPanel.resolvedStyle.height, _armyPanel.resolvedStyle.height);
            _bannerBox.style.bottom = (float.IsNaN(dockH) ? 160f : dockH) + 20f;
            string banner = _placer.Banner;
            Ui.Show(_bannerText, banner != null);
            if (banner != null) Ui.Set(_bannerText, banner);
            // The selection notice shows for 3 s of unscaled time after it was set.
            bool notice = _selection.Notice != null && Time.unscaledTime - _selection.NoticeTime < 3f;
            Ui.Show(_noticeText, notice);
            if (notice) Ui.Set(_noticeText, _selection.Notice);
        }

        /// <summary>
        /// Reads false when no keyboard is present.
        /// </summary>
        private static bool Shift => Keyboard.current != null && Keyboard.current.shiftKey.isPressed;

        // -- the tab bar, and the free grid each tab holds --------------------

        /// <summary>A tab the player picked stays picked; leaving the build tab disarms its keys.</summary>
        private void PickTab(HudTab tab)
        {
            _tab = tab;
            // Pinning records that the player chose this tab.
            _tabPinned = true;
            if (tab != HudTab.Build) _selection?.ArmBuildKeys(false);
        }

        /// <summary>
        /// True once player p's era reaches the lowest era of any building whose mine yields r. If
        /// no building yields r, most stays int.MaxValue and the check fails.
        /// </summary>
        private bool MineEraReached(int p, ResourceType r)
        {
            GameData d = _sim.Data;
            int most = int.MaxValue;
            for (int k = 0; k < d.Buildings.Count; k++)
                if (d.Buildings[k].Mine != null && d.Buildings[k].Mine.Yields(r))
                    most = System.Math.Min(most, d.Buildings[k].Era);
            return _sim.EraOf(p) >= most;
        }

        /// <summary>A card that already knows what it costs, and what the player's stock is.</summary>
        private static TipCard CostCard(string title, string key, Cost cost, PlayerState ps, string body, string note = null)
        {
            var c = new TipCard { Title = title, Key = key, Body = body, Note = note };
            // Each resource line is flagged when the player's stock is below that part of the
            // cost.
            c.AddCost("food", cost.Food, ps.Food < cost.Food)
             .AddCost("wood", cost.Wood, ps.Wood < cost.Wood)
             .AddCost("stone", cost.Stone, ps.Stone < cost.Stone)
             .AddCost("gold", cost.Gold, ps.Gold < cost.Gold)
             .AddCost("iron", cost.Iron, ps.Iron < cost.Iron)
             .AddCost("coal", cost.Coal, ps.Coal < cost.Coal);
            return c;
        }

        private static TipCard OrderCard(string title, string key, string body, string note = null)
         => new TipCard { Title = title, Key = key, Body = body, Note = note };

        private string EraName(int era)
        {
            // Any index outside the era list, such as one past the last era, reads as "next era".
            if (era < 0 || era >= _sim.Data.Eras.Count) return "next era";
            return _sim.Data.Eras[era].Name;
        }

        // -- the production dock ----------------------------------------------
        //
        // Up to eight buildings you own that are training or researching collect
        // here, so you can see at a glance what each is making. Rebuilds only when
        // the set or what is being made changes; the bars are refreshed in place.
        private void UpdateProduction()
        {
            int me = LocalPlayer;
            var busy = new List<Building>();
            var sig = new System.Text.StringBuilder();
            // Takes at most eight of the player's buildings, in building-list order, that have a
            // queue or a research running.
            for (int i = 0; i < _sim.Buildings.Count && busy.Count < 8; i++)
            {
                Building b = _sim.Buildings[i];
                if (!b.Alive || b.Owner != me) continue;
                if (b.Queue.Count == 0 && b.Research < 0) continue;
                busy.Add(b);
                // The signature covers the index, the research, the first queued unit, the queue
                // length and the Housed flag, so any change to them rebuilds the rows.
                sig.Append(i).Append(':').Append(b.Research).Append(':').Append(b.Queue.Count > 0 ? b.Queue[0] : -1)
                   .Append(':').Append(b.Queue.Count).Append(b.Housed).Append(',');
            }
            Ui.Show(_prodBox, busy.Count > 0);
            string s = sig.ToString();
            if (s != _prodSig)
            {
                _prodSig = s;
                // Rows and _prodBars are rebuilt in the same order as busy, so index i below
                // refers to the same building.
                _prodRows.Clear();
                _prodBars.Clear();
                foreach (Building b in busy)
                {
                    int id = b.Id;
                    var row = new Button(() => ShowBuilding(id)) { focusable = false, text = "" };
                    row.RemoveFromClassList(Button.ussClassName);
                    row.AddToClassList("prod-row");
                    _prodRows.Add(row);
                    Ui.Ignore(Ui.Icon(b.Def.Id, "prod-row__icon", row));
                    // Research takes precedence over training. A queue of three shows the first
                    // unit's name with " ×3".
                    string what = b.Research >= 0 ? _sim.Data.Techs[b.Research].Name
                        : _sim.Data.Units[b.Queue[0]].Name + (b.Queue.Count > 1 ? " ×" + b.Queue.Count : "");
                    Ui.Ignore(Ui.Text(what, "prod-row__what", row));
                    VisualElement bar = Ui.Bar("prod-row__bar", row);
                    Ui.Ignore(bar);
                    Label left = Ui.Text("", "prod-row__left", row);
                    Ui.Ignore(left);
                    _prodBars.Add((bar, left));
                    string name = b.Def.Name;
                    _uiHost.Tip(row, () => name + ": click to select it and look there");
                }
            }
            // The loop is bounded by both lists in case their lengths differ.
            for (int i = 0; i < busy.Count && i < _prodBars.Count; i++)
            {
                Building b = busy[i];
                float done, total;
                if (b.Research >= 0)
                {
                    done = b.ResearchProgress.ToFloat();
                    total = _sim.Data.Techs[b.Research].Time.ToFloat();
                }
                else
                {
                    done = b.TrainProgress.ToFloat();
                    total = _sim.Data.Units[b.Queue[0]].TrainTime.ToFloat();
                }
                // A zero total gives an empty bar rather than a division by zero.
                float frac = total > 0f ? Mathf.Clamp01(done / total) : 0f;
                Ui.SetBar(_prodBars[i].bar, frac, new Color(0.87f, 0.66f, 0.27f));
                int secs = Mathf.CeilToInt(Mathf.Max(0f, total - done));
                // 75 s left reads "1:15". A training building whose Housed flag is set shows
                // "houses!" instead of a time.
                Ui.Set(_prodBars[i].left, b.Research < 0 && b.Housed ? "houses!" : secs / 60 + ":" + (secs % 60).ToString("00"));
            }
        }

        /// <summary>Selects a building from the dock and moves the camera to it.</summary>
        private void ShowBuilding(int id)
        {
            // The id is used directly as the index into the building list, and a dead building is
            // ignored.
            Building b = _sim.Buildings[id];
            if (!b.Alive) return;
            _selection.SelectBuilding(id);
            _rig.SnapTo(_buildings.CentreOf(b.X, b.Y, b.Size), _rig.Distance, _rig.Yaw);
        }

        private void AddResearchCells(Building b, PlayerState ps)
        {
            int me = LocalPlayer;
            bool any = false;
            foreach (TechDef t in _sim.Data.Techs)
            {
                // Only techs researched at this building's definition are considered.
                if (t.At != b.Def.Index) continue;
                // An unfinished building is treated as WrongBuilding without asking the sim.
                ResearchResult r = b.Complete ? _sim.CheckResearch(me, b.Id, t.Index) : ResearchResult.WrongBuilding;
                if (!ShowsResearch(b, t, r)) continue;
                // Before the first shown tech, the grid is padded with empty cells up to a full
                // row, so research starts on a new row; 7 cells in a 4-column grid get one pad.
                if (!any) { while (_cells.Count % GridColumns != 0) _cells.Add(default); any = true; }
                _cells.Add(ResearchCell(b, t, r, ps));
            }
        }

        private static bool ShowsResearch(Building b, TechDef t, ResearchResult r)
        {
            // Hidden when already researched, or for another civilisation, or when the building is
            // busy with a different research.
            if (r == ResearchResult.AlreadyResearched || r == ResearchResult.NotThisCiv) return false;
            if (r == ResearchResult.InProgress && b.Research != t.Index) return false;
            return true;
        }

        /// <summary>
        /// Every research the player could start from any building of the right
        /// kind, and where.
        /// </summary>
        private void AddAllResearchCells(PlayerState ps)
        {
            int me = LocalPlayer;
            foreach (TechDef t in _sim.Data.Techs)
            {
                // The building worth pointing at: one already busy with this, else
                // one that could start it now, else one whose queue is full.
                Building best = null; ResearchResult bestR = ResearchResult.WrongBuilding;
                int bestRank = int.MaxValue, count = 0;
                for (int i = 0; i < _sim.Buildings.Count; i++)
                {
                    Building b = _sim.Buildings[i];
                    // Only living, owned buildings of the tech's building kind count.
                    if (!b.Alive || b.Owner != me || b.Def.Index != t.At) continue;
                    ResearchResult r = b.Complete ? _sim.CheckResearch(me, b.Id, t.Index) : ResearchResult.WrongBuilding;
                    // Buildings busy with a different research are skipped and not counted.
                    if (r == ResearchResult.InProgress && b.Research != t.Index) continue;
                    count++;
                    // Rank 0 is busy with this tech, 1 can start it now, 2 is Busy, and 3 is
                    // anything else. With the strict comparison, the first building at the best
                    // rank wins.
                    int rank = b.Research == t.Index ? 0 : r == ResearchResult.Ok ? 1 : r == ResearchResult.Busy ? 2 : 3;
                    if (rank < bestRank) { bestRank = rank; best = b; bestR = r; }
                }
                // A tech with no candidate building, or whose best result is hidden, gets no cell.
                if (best == null || !ShowsResearch(best, t, bestR)) continue;
                // The note says "At a" when several buildings qualify, and "At your" when only one
                // does.
                _cells.Add(ResearchCell(best, t, bestR, ps, count > 1 ? "At a " + best.Def.Name : "At your " + best.Def.Name));
            }
        }
    }
}
