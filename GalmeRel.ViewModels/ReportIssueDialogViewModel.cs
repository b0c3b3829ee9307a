/*
 * Sends a user-written problem report to a remote error endpoint. SendReportAsync first requires a
 * non-blank message. It then gathers the application version and, if the checkboxes allow, a
 * machine identifier and the tail of the error log, and serializes them with the message as JSON.
 * The request is posted with a ten-second timeout, and the outcome goes to StatusMessage, with
 * WasSent set only on success. Close just invokes the OnDialogClosed callback that the view
 * supplies.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// VM pro dialog "Nahlásit problém" — uživatel může předem poslat report
/// s vlastním textem + odpovědní adresou + volitelně diagnostickými daty.
/// </summary>
public partial class ReportIssueDialogViewModel : DialogViewModelBase
{
    private const string ApiBaseUrl = "https://reports.example/new/api/apps/galmerel";

    [ObservableProperty] private string _userMessage = string.Empty;
    [ObservableProperty] private string _userEmail = string.Empty;
    [ObservableProperty] private bool _includeLogTail = true;
    [ObservableProperty] private bool _includeMachineId = true;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _wasSent;

    [RelayCommand]
    private async Task SendReportAsync()
    {
        if (string.IsNullOrWhiteSpace(UserMessage))
        {
            StatusMessage = "Popište prosím, co se stalo.";
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Odesílám…";

            // Falls back to "?" when the entry assembly or its version is unavailable.
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";

            string? machineId = IncludeMachineId
                ? MachineIdentifier.GetMachineId()
                : null;

            string? logTail = IncludeLogTail
                ? ReadErrorLogTail(100)
                : null;

            // Unchecked options leave machine and logTail null, and with default serializer
            // options they are sent as JSON nulls. The reply address has no field of its own, so
            // it is appended to the url value; a blank address leaves just "user-report".
            var body = new
            {
                message = UserMessage,
                appVersion = version,
                machine = machineId,
                url = "user-report" + (string.IsNullOrWhiteSpace(UserEmail) ? "" : " | reply: " + UserEmail.Trim()),
                logTail
            };

            // A new client is created for each send and disposed afterwards. Exceeding the timeout
            // throws, and the catch below handles it.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The endpoint is the base URL plus "/error", passed through ServerUrl.Resolve before
            // posting.
            using var response = await http.PostAsync(ServerUrl.Resolve(ApiBaseUrl + "/error"), content);

            if (response.IsSuccessStatusCode)
            {
                WasSent = true;
                StatusMessage = $"Odesláno. Děkujeme — ozveme se na {(string.IsNullOrWhiteSpace(UserEmail) ? "podporu" : UserEmail)}";
            }
            else
            {
                // On a non-success response WasSent stays false, and the numeric status code is
                // shown.
                StatusMessage = $"Nepodařilo se odeslat (HTTP {(int)response.StatusCode}). Zkuste to znovu nebo napište přímo na podpora@support.example.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Chyba: {ex.Message}\nMůžete také napsat na podpora@support.example.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        OnDialogClosed?.Invoke();
    }

    /// <summary>
    /// If the view never sets this, Close does nothing.
    /// </summary>
    public Action? OnDialogClosed { get; set; }

    private static string? ReadErrorLogTail(int lines)
    {
        try
        {
            var path = UserDataPaths.ErrorLog;
            if (!File.Exists(path)) return null;
            var allLines = File.ReadAllLines(path);
            if (allLines.Length == 0) return null;
            // With 250 lines and lines = 100, start is 150, so the last 100 lines are returned.
            // With 40 lines, start is 0 and the whole file is returned.
            var start = Math.Max(0, allLines.Length - lines);
            return string.Join("\n", allLines.Skip(start));
        }
        catch
        {
            // Any read failure yields null, so the report is still sent, just without a log.
            return null;
        }
    }
}
