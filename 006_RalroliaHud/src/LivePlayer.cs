/*
 * One player's parsed state in a frame, keeping the raw JSON for other fields.
 */
using System.Text.Json;
namespace Ralrolia.Hud;
public sealed record LivePlayer(string Id, string Name, string Team, int? Slot, int Health, WorldPosition Position, double? Yaw, string Weapon, bool Blind, double FlashDuration, int Armor, bool Helmet, bool Defuser, JsonElement Raw);
