/*
 * One chat message with a fixed role, observable content and a copy command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleLia.App.Services;

namespace IxleLia.App.ViewModels;

public sealed partial class ChatTurnViewModel : ObservableObject
{
    [ObservableProperty]
    private string content;

    public ChatTurnViewModel(string role, string content)
    {
        Role = role;
        Content = content;
    }

    public string Role { get; }
    /// <summary>
    /// The role match is exact and case-sensitive, so any other role sets neither flag.
    /// </summary>
    public bool IsUser => Role == "user";
    public bool IsAssistant => Role == "assistant";

    [RelayCommand]
    private Task Copy() => ClipboardHelper.SetTextAsync(Content);
}
