/*
 * Holds one sync conflict: a key, the affected field names, and the local and remote CloudDocument
 * versions side by side.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using RB = Dorvidex.RemoteBridge.Core.RemoteBridgeHostService;
namespace DORVIDEX.Maui.Cloud;
public sealed record SyncConflict(string Key, string[] Fields, CloudDocument Local, CloudDocument Remote);
