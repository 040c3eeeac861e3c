/*
 * Persistence for notification batches: Load returns the stored list, and Save writes a whole
 * list.
 */
using IxraRia.Uploads.Application.Models;

namespace IxraRia.Uploads.Application.Interfaces;

public interface IClientNotificationQueueStorage
{
    IReadOnlyList<ClientNotificationBatch> Load();

    void Save(IReadOnlyList<ClientNotificationBatch> batches);
}
