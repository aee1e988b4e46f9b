/*
 * Keeps this install's rooms listed by latest activity and turns a selection into RoomSelected.
 * LoadAsync refills Rooms from the service, restores the chosen room by Id, and puts a failure's
 * message in Error instead of throwing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Chat.Models;
using GalteVex.V2.Chat.Services;

namespace GalteVex.V2.Chat.ViewModels;

/// <summary>
/// The chat rooms of this install, newest activity first; choosing one raises <see cref="RoomSelected"/>.
/// </summary>
public sealed partial class ChatRoomListViewModel(IChatService service) : ObservableObject
{
    public ObservableCollection<ChatSessionSummary> Rooms { get; } = [];

    [ObservableProperty] private ChatSessionSummary? _selectedRoom;
    [ObservableProperty] private string? _error;

    public event EventHandler<ChatSessionSummary>? RoomSelected;

    /// <summary>Lists the rooms again, keeping the chosen one chosen.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var rooms = await service.ListSessionsAsync(ct);
            // Taken before the refill, because the old instances are gone after it.
            var selected = SelectedRoom?.Id;
            Rooms.Clear();
            foreach (var room in rooms.OrderByDescending(r => r.LastActivityUtc)) Rooms.Add(room);
            // If the room is no longer listed, this clears the selection.
            SelectedRoom = Rooms.FirstOrDefault(r => r.Id == selected);
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    partial void OnSelectedRoomChanged(ChatSessionSummary? value)
    {
        // Clearing the selection raises nothing, so handlers only ever receive a room.
        if (value is not null) RoomSelected?.Invoke(this, value);
    }
}
