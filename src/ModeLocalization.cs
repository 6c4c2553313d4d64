/*
 * Looks up the mode's on-screen text by key and fills in its numbered placeholders. VoteView calls
 * it for the panel title, the Skip label and the countdown, and the rest of the mode's text comes
 * from the same static table. The table is built once and only read afterwards.
 */
using System.Collections.Generic;

namespace FenriVia
{
    /// <summary>
    /// The English text of every key the mode shows. Placeholders use string.Format; an unknown
    /// key is returned as it is.
    /// </summary>
    internal static class ModeLocalization
    {
        /// <summary>
        /// Keys are matched case-sensitively with the default comparer. Each {n} slot needs an
        /// argument at index n when Text is called: hud_energy and menu_energy take two values
        /// (current and maximum), while the ejection titles and the notices with a slot take one.
        /// Keys without braces ignore whatever arguments are passed. A literal brace in a text
        /// would have to be doubled for string.Format.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["waiting_players"] = "Waiting until every player is ready...",
            ["waiting_host"] = "Waiting for the host to start the impostor session...",
            ["expedition_complete"] = "Level complete. The crew meets in the shop.",
            ["role_impostor"] = "You are the impostor",
            ["role_impostor_sub"] = "Eliminate the crew without being voted out. G kills a crew member in reach, F opens the ability menu.",
            ["role_crew"] = "You are crew",
            ["role_crew_sub"] = "Finish levels, stay alive and vote the impostor out at the meetings in the shop.",
            ["player_number"] = "Player {0}",
            ["vote_title"] = "Crew meeting: who is the impostor?",
            ["vote_time"] = "{0} s left",
            ["vote_skip"] = "Skip",
            ["vote_you"] = "(you)",
            ["ejection_correct_title"] = "{0} was the impostor",
            ["ejection_correct_sub"] = "The crew voted the impostor out.",
            ["ejection_wrong_title"] = "{0} was not the impostor",
            ["ejection_wrong_sub"] = "An innocent crew member has been eliminated.",
            ["ejection_tie_title"] = "The vote is tied",
            ["ejection_tie_sub"] = "No one was ejected.",
            ["ejection_none_title"] = "No one was ejected",
            ["ejection_none_sub"] = "The crew skipped the vote.",
            ["victory_crew_title"] = "Crew victory",
            ["victory_impostor_title"] = "Impostor victory",
            ["victory_crew_caught"] = "The impostor was voted out.",
            ["victory_crew_left"] = "The impostor is out of the game.",
            ["victory_impostor"] = "No crew member is left.",
            ["hud_energy"] = "Energy {0}/{1}",
            ["menu_anomaly"] = "Abilities",
            ["menu_traps"] = "Traps",
            ["menu_monsters"] = "Monsters",
            ["menu_difficulty"] = "Monster danger",
            ["menu_install"] = "Place a trap",
            ["menu_summon"] = "Summon a monster",
            ["menu_mine"] = "Small trap",
            ["menu_wide"] = "Wide trap",
            ["menu_cost"] = "{0} energy",
            ["menu_cooldown"] = "Ready in {0} s",
            ["menu_energy"] = "Energy {0}/{1}",
            ["menu_close"] = "F closes the menu",
            ["menu_back"] = "Back",
            ["menu_wait_host"] = "Waiting for the host's monster list...",
            ["menu_no_monsters"] = "No monster of this danger.",
            ["difficulty_easy"] = "Easy",
            ["difficulty_medium"] = "Medium",
            ["difficulty_dangerous"] = "Dangerous",
            ["difficulty_from"] = "From {0} energy",
            ["placement_controls"] = "Left click places the trap, right click or Esc cancels.",
            ["notice_no_crew_range"] = "No crew member is in reach.",
            ["notice_no_crew"] = "No crew member to send a monster to.",
            ["notice_not_enough"] = "Not enough energy: {0} needed.",
            ["notice_trap_cooldown"] = "Traps are ready in {0} s.",
            ["notice_trap_far"] = "That spot is too far away.",
            ["notice_trap_surface"] = "A trap needs flat ground.",
            ["notice_trap_placed"] = "Trap placed.",
            ["notice_trap_caught"] = "You stepped into a trap!",
            ["notice_trap_killed"] = "A trap eliminated you.",
            ["notice_trap_shield"] = "A shield stopped the attack.",
            ["notice_monster_cooldown"] = "Monsters are ready in {0} s.",
            ["notice_monster_not_ready"] = "Monsters can't be summoned yet.",
            ["notice_monster_energy"] = "Not enough energy for that monster.",
            ["notice_no_monsters"] = "No monsters are available.",
            ["notice_monster_failed"] = "The summon failed.",
            ["notice_monster_summoned"] = "Monster summoned for {0} energy."
        };

        /// <summary>
        /// Example: Text("hud_energy", 40, 100) gives "Energy 40/100", and Text("vote_time", 12)
        /// gives "12 s left". A key with a slot but too few arguments makes string.Format throw a
        /// FormatException, so callers pass one value per slot.
        /// </summary>
        internal static string Text(string key, params object[] args)
        {
            // An unknown key comes back unformatted with its arguments dropped, so a missing entry
            // shows its raw key on screen instead of throwing.
            return English.TryGetValue(key, out var text) ? string.Format(text, args) : key;
        }
    }
}
