/*
 * Decides which restriction, if any, blocks the configure-and-send action for a document in a
 * directory. Folder access is checked first, so a private or client-editable folder wins over the
 * document's own permissions.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications.DocumentActions;

public static class ConfigureAndSendAvailability
{
    public static ConfigureAndSendRestriction GetRestriction(Directory? directory, Document? document)
    {
        // With a null directory, or any other access value, no case matches and the document check
        // runs next.
        switch (directory?.DirectoryClientAccess)
        {
            case FolderClientAccess.NoAccess:
                return ConfigureAndSendRestriction.PrivateFolder;
            case FolderClientAccess.ReadWrite:
                return ConfigureAndSendRestriction.ClientEditableFolder;
        }

        // A document without a policy is not treated as blocked, so it yields None.
        if (document != null && document.IsNotPermitted(FilePermissions.CanUpdate))
        {
            return ConfigureAndSendRestriction.DocumentNotEditable;
        }

        return ConfigureAndSendRestriction.None;
    }
}
