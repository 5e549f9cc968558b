// What the screen would show, as text: the start prints it after each command.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Example
{
    public sealed partial class GameScene
    {
        /// <summary>
        /// Pairs each bind label with the name at the same index of BindsLabelNames, so BindLabels
        /// may hold at most eight labels; a ninth would index past that array and throw.
        /// </summary>
        public string DescribeBinds()
            => "binds: " + string.Join(", ", BindLabels.Select((label, i) => $"{(BindsLabelNames[i])}={label.text}"));

        private static readonly string[] BindsLabelNames = { "attack", "secondary", "ability1", "ability2", "stance", "ultimate", "inventory", "levelup" };

        public string Describe()
        {
            var screen = new StringBuilder();
            var movement = Player.MovementHandler.StateMachineHandler;
            // Compares by reference with the State registered as Moving, so every other current
            // state prints as Idle; the control check below reduces anything but AbilityCast to
            // Controlled the same way.
            string state = movement.CurrentState == movement.TryGetState("Moving") ? "Moving" : "Idle";
            string control = Player.StateMachineHandler.CurrentState == Player.StateMachineHandler.TryGetState("AbilityCast") ? "AbilityCast" : "Controlled";
            // Time goes through Invariant, so 1.5 seconds prints as 1.50s with a point whatever
            // culture the process runs under.
            screen.AppendLine(Invariant($"time {Time.time:F2}s  timer \"{TimerLabel.text}\""));
            screen.AppendLine($"player {Player.transform.position} {state} {control} sprite {PlayerSprite.sprite?.name} facing {(PlayerSprite.flipX ? "left" : "right")}");
            screen.AppendLine($"camera {Camera.transform.position} viewport {Viewport.anchoredPosition}  minimap icon {MinimapIcon.rectTransform.anchoredPosition}");
            screen.AppendLine($"sun {Sun.color} {(DynamicDayTimeHandler.Singleton.DayTime ? "day" : "night")}  cloud shadows {CloudShadows.position}");
            foreach (var npc in NPCs.Where(npc => npc.gameObject.activeInHierarchy))
            {
                var npcMovement = npc.MovementHandler.StateMachineHandler;
                // Alive is checked first, so a dead enemy that is still active reads Dead whatever
                // its movement state.
                string npcState = !npc.Alive ? "Dead" : npcMovement.CurrentState == npcMovement.TryGetState("Moving") ? "Moving" : "Idle";
                screen.AppendLine($"enemy {npc.NPCData.Name} health {npc.Health} at {npc.transform.position} {npcState}");
            }

            DescribeCombat(screen);
            DescribeEnvironment(screen);
            return screen.ToString();
        }

        /// <summary>
        /// These are void partial methods: where no declaration in the class gives one a body,
        /// calls to it are dropped and Describe leaves those lines out.
        /// </summary>
        partial void DescribeCombat(StringBuilder screen);
        partial void DescribeEnvironment(StringBuilder screen);

        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
