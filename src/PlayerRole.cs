/*
 * Roles and session outcomes travel as bytes, so member order fixes their values.
 */
namespace FenriVia
{
    internal enum PlayerRole
    {
        Unknown,
        Crew,
        Impostor
    }

    internal enum SessionOutcome
    {
        None,
        CrewVictory,
        ImpostorVictory
    }
}
