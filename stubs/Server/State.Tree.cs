// Stand-in for the service's server: accounts ("clients"), directories, documents, tax returns and their JSON shapes.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IxraRia.StandInServer;

public sealed partial class ServerState
{
    private static readonly string[] AccountPolicyNames =
    [
        "can_read", "can_edit", "can_create_info_request", "can_create_task", "can_send_mailbox_message", "can_create_note",
        "can_login_as", "can_create_document", "can_create_directory", "can_create_time_entry", "can_create_charge",
        "can_read_bills", "can_read_recurring_invoices", "can_read_payments", "can_create_tag", "can_apply_directory_template",
        "can_batch_destroy", "can_batch_archive", "can_batch_restore", "can_destroy", "can_archive", "can_restore",
        "can_send_invitation", "can_read_organizers",
    ];

    private long _lastDocumentActionId;

    /// <summary>A JSON array of ids; null or absent reads as none.</summary>
    public static List<long> Longs(JToken? token) => token is JArray array ? array.Values<long>().ToList() : [];

    // ---------------------------------------------------------------- accounts

    private Account AccountOf(Session session, long id) =>
        Accounts.FirstOrDefault(a => a.Id == id && a.FirmId == session.Firm.Id && a.DeletedAt == null)
        ?? throw ApiError.NotFound("Client");

    /// <summary>GET /v1/clients: one page; a page past the end has an empty "clients" list.</summary>
    public JObject ListAccounts(Session session, int per, int page, string? updatedAfter, string? filter, bool noFiltersMeta, bool policy, string origin)
    {
        lock (_gate)
        {
            var all = Accounts.Where(a => a.FirmId == session.Firm.Id && a.DeletedAt == null).OrderBy(a => a.Id).ToList();
            IEnumerable<Account> filtered = all;
            if (ParseUpdatedAfter(updatedAfter) is { } after) filtered = filtered.Where(a => a.UpdatedAt > after || a.TreeNodesUpdatedAt > after);
            if (!string.IsNullOrWhiteSpace(filter))
                filtered = filtered.Where(a => a.AccountName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                               || a.Code.Contains(filter, StringComparison.OrdinalIgnoreCase));
            var list = filtered.ToList();
            var result = new JObject
            {
                ["clients"] = new JArray(list.Skip((page - 1) * per).Take(per).Select(a => AccountJson(session, a, policy, origin))),
                ["meta"] = Meta(list.Count, per),
            };
            if (noFiltersMeta) result["no_filters_meta"] = Meta(all.Count, per);
            return result;
        }

        static JObject Meta(int count, int per) => new() { ["total_count"] = count, ["total_pages"] = (count + per - 1) / per };
    }

    /// <summary>Reads the client's <c>q[updated_at_gt]</c>: a quoted date written like ":Mon, 5 Jan 2026 13:45: 07 UTC +0000"
    /// (the client's own format string); an ISO date is read too. Anything else is no filter.</summary>
    private static DateTime? ParseUpdatedAfter(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim().Trim('"');
        var match = Regex.Match(text, @"(\d{1,2}) (\w{3}) (\d{4}) (\d{1,2}):\s?(\d{1,2}):\s?(\d{1,2})");
        if (match.Success && DateTime.TryParseExact(
                $"{match.Groups[1].Value} {match.Groups[2].Value} {match.Groups[3].Value} {match.Groups[4].Value}:{match.Groups[5].Value}:{match.Groups[6].Value}",
                "d MMM yyyy H:m:s", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            return parsed;
        }

        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var iso)
            ? iso
            : null;
    }

    public JObject GetAccount(Session session, long id, bool policy, string origin)
    {
        lock (_gate) return new JObject { ["client"] = AccountJson(session, AccountOf(session, id), policy, origin) };
    }

    /// <summary>POST /v1/clients.</summary>
    public JObject CreateAccount(Session session, JObject body, string origin)
    {
        Account account;
        JObject result;
        lock (_gate)
        {
            var name = ((string?)body["account_name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw ApiError.Invalid("account_name", "Account name can't be blank");
            if (Accounts.Any(a => a.FirmId == session.Firm.Id && a.DeletedAt == null && string.Equals(a.AccountName, name, StringComparison.OrdinalIgnoreCase)))
                throw ApiError.Invalid("account_name", "Account name has already been taken");
            var type = (string?)body["account_type"];
            if (type is not ("individual" or "company")) throw ApiError.Invalid("account_type", "Account type is not included in the list");
            var id = NewId();
            account = new Account
            {
                Id = id,
                FirmId = session.Firm.Id,
                Code = $"C-{id}",
                AccountName = name,
                AccountType = type,
                FirstName = (string?)body["first_name"],
                LastName = (string?)body["last_name"],
                CompanyName = (string?)body["company_name"],
                Email = (string?)body["contacts"]?.FirstOrDefault()?["email"],
                Status = "active",
            };
            Accounts.Add(account);
            CreateAccountTree(account);
            result = new JObject { ["client"] = AccountJson(session, account, true, origin) };
        }

        Raise(account.FirmId, account.Id, "created");
        return result;
    }

    /// <summary>POST /v1/clients/{id}/documents/batch_notify_client: the documents are marked as sent to the client.</summary>
    public void NotifyClient(Session session, long accountId, JObject body)
    {
        lock (_gate)
        {
            AccountOf(session, accountId);
            var ids = Longs(body["document_ids"]);
            if (ids.Count == 0) throw ApiError.Invalid("document_ids", "Document ids can't be blank");
            var docs = ids.Select(id => Docs.FirstOrDefault(d => d.Id == id && d.ClientId == accountId && d.DeletedAt == null)
                                        ?? throw ApiError.NotFound($"Document {id}")).ToList();
            foreach (var doc in docs) doc.NotificationState = "sent";
            _logger.LogInformation("Client {AccountId} notified about documents {Ids}", accountId, string.Join(",", ids));
        }
    }

    /// <summary>Admin: changes an account as the web app would (name, archived) and signals it.</summary>
    public void TouchAccount(long id, string what, string? name, bool? archived)
    {
        Account account;
        string change;
        lock (_gate)
        {
            account = Accounts.FirstOrDefault(a => a.Id == id && a.DeletedAt == null) ?? throw ApiError.NotFound("Client");
            if (what == "tree")
            {
                account.TreeNodesUpdatedAt = DateTime.UtcNow;
                change = "tree_node_changed";
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(name)) account.AccountName = name.Trim();
                change = "updated";
                if (archived is { } a && a != account.Archived)
                {
                    account.Archived = a;
                    account.ArchivedAt = a ? DateTime.UtcNow : null;
                    change = a ? "archived" : "restored";
                }

                account.UpdatedAt = DateTime.UtcNow;
            }
        }

        Raise(account.FirmId, account.Id, change);
    }

    private static string FullName(Account a) =>
        a.AccountType == "individual" && !string.IsNullOrWhiteSpace(a.FirstName)
            ? $"{a.FirstName} {a.LastName}".Trim()
            : a.AccountName;

    /// <summary>The account ("client") shape: the fields of the client's Account DTO and of GetDocumentsItem.ClientDto.</summary>
    private JObject AccountJson(Session? session, Account a, bool policy, string origin)
    {
        var json = new JObject
        {
            ["id"] = a.Id,
            ["code"] = a.Code,
            ["account_name"] = a.AccountName,
            ["full_name"] = FullName(a),
            ["account_type"] = a.AccountType,
            ["first_name"] = a.FirstName,
            ["last_name"] = a.LastName,
            ["middle_name"] = null,
            ["company_name"] = a.CompanyName,
            ["status"] = a.Status,
            ["state"] = a.Archived ? "archived" : "active",
            ["email"] = a.Email,
            ["url"] = $"{origin}/clients/{a.Code}",
            ["firm_id"] = a.FirmId,
            ["tax_years"] = new JArray(a.TaxYears),
            ["archived"] = a.Archived,
            ["archived_at"] = a.ArchivedAt,
            ["can_receive_email"] = a.Email != null,
            ["current_sign_in_at"] = null,
            ["deleted_at"] = null,
            ["created_at"] = a.CreatedAt,
            ["updated_at"] = a.UpdatedAt,
            ["tree_nodes_updated_at"] = a.TreeNodesUpdatedAt,
        };
        if (policy)
        {
            var p = new JObject();
            foreach (var n in AccountPolicyNames) p[n] = n != "can_login_as";
            p["can_create_document"] = !a.Archived && (session?.Membership.CanCreateDocument ?? true);
            p["can_create_directory"] = !a.Archived && (session?.Membership.CanCreateDirectory ?? true);
            p["can_edit"] = !a.Archived;
            p["can_archive"] = !a.Archived;
            p["can_restore"] = a.Archived;
            json["policy"] = p;
        }

        return json;
    }

    private void TreeChanged(Account account)
    {
        account.TreeNodesUpdatedAt = DateTime.UtcNow;
    }

    // ---------------------------------------------------------------- directories

    private Folder FolderOf(long accountId, long id) =>
        Folders.FirstOrDefault(f => f.Id == id && f.ClientId == accountId && f.DeletedAt == null)
        ?? throw ApiError.NotFound("Directory");

    /// <summary>GET /v3/firm/clients/{acc}/directories with q[parent_id_null], q[parent_id_eq] or q[id_in][].</summary>
    public JObject QueryDirectories(Session session, long accountId, bool parentNull, long? parentEq, IReadOnlyList<long> idIn,
        int? per, int page, ISet<string> includes)
    {
        lock (_gate)
        {
            AccountOf(session, accountId);
            var query = Folders.Where(f => f.ClientId == accountId && f.DeletedAt == null);
            if (parentNull) query = query.Where(f => f.ParentId == null);
            if (parentEq is { } pid) query = query.Where(f => f.ParentId == pid);
            if (idIn.Count > 0) query = query.Where(f => idIn.Contains(f.Id));
            var list = query.OrderBy(f => f.Id).ToList();
            var size = per ?? Math.Max(list.Count, 1);
            return new JObject
            {
                ["directories"] = new JArray(list.Skip((page - 1) * size).Take(size).Select(f => FolderJson(f, includes))),
                ["meta"] = new JObject
                {
                    ["total_count"] = list.Count,
                    ["total_pages"] = (list.Count + size - 1) / size,
                    ["current_page"] = page,
                },
            };
        }
    }

    /// <summary>POST /v3/firm/clients/{acc}/directories: answers the new directory as "associated_object".</summary>
    public JObject CreateDirectory(Session session, long accountId, JObject body, ISet<string> includes)
    {
        Account account;
        JObject result;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            if (!session.Membership.CanCreateDirectory || account.Archived) throw ApiError.Forbidden("You cannot create directories here.");
            var dir = body["directory"] as JObject ?? new JObject();
            var name = ((string?)dir["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw ApiError.Invalid("name", "Name can't be blank");
            var parentId = (long?)dir["parent_id"] ?? throw ApiError.Invalid("parent_id", "Blank directory");
            var parent = Folders.FirstOrDefault(f => f.Id == parentId && f.ClientId == accountId && f.DeletedAt == null)
                         ?? throw ApiError.Invalid("parent_id", "Blank directory");
            CheckFolderNameFree(accountId, parent.Id, name, null);
            var access = (string?)dir["client_access_right"] ?? parent.ClientAccessRight;
            if (access is not ("forbidden" or "read_write" or "read")) throw ApiError.Invalid("client_access_right", "Client access right is not included in the list");
            var folder = new Folder { Id = NewId(), ClientId = accountId, ParentId = parent.Id, Name = name, ClientAccessRight = access };
            Folders.Add(folder);
            TreeChanged(account);
            result = new JObject { ["associated_object"] = FolderJson(folder, includes) };
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
        return result;
    }

    /// <summary>PATCH /v1/directories/{id} with {"directory":{"file_name"}}.</summary>
    public JObject RenameDirectory(Session session, long id, JObject body)
    {
        Account account;
        JObject result;
        lock (_gate)
        {
            var folder = Folders.FirstOrDefault(f => f.Id == id && f.DeletedAt == null) ?? throw ApiError.NotFound("Directory");
            account = AccountOf(session, folder.ClientId);
            if (folder.Kind != null) throw ApiError.Forbidden("This directory cannot be renamed.");
            var dir = body["directory"] as JObject;
            var name = ((string?)dir?["file_name"] ?? (string?)dir?["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw ApiError.Invalid("name", "Name can't be blank");
            CheckFolderNameFree(folder.ClientId, folder.ParentId, name, folder.Id);
            folder.Name = name;
            folder.UpdatedAt = DateTime.UtcNow;
            TreeChanged(account);
            result = new JObject { ["directory"] = FolderJson(folder, new HashSet<string> { "policy", "linked_with_organizers" }) };
        }

        Raise(account.FirmId, account.Id, "tree_node_changed");
        return result;
    }

    /// <summary>DELETE /v1/clients/{acc}/directories/{id}: the directory, its sub-directories and documents go to the trash.</summary>
    public void DeleteDirectory(Session session, long accountId, long id)
    {
        Account account;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            var folder = FolderOf(accountId, id);
            if (folder.Kind != null) throw ApiError.Forbidden("This directory cannot be deleted.");
            var subtree = Subtree(folder).ToList();
            if (Docs.Any(d => d.DeletedAt == null && d.IsLocked && subtree.Any(f => f.Id == d.DocDirId)))
                throw ApiError.Forbidden("The directory holds a locked document.");
            var now = DateTime.UtcNow;
            foreach (var f in subtree)
            {
                f.DeletedAt = now;
                foreach (var d in Docs.Where(d => d.DocDirId == f.Id && d.DeletedAt == null)) d.DeletedAt = now;
            }

            TreeChanged(account);
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
    }

    private IEnumerable<Folder> Subtree(Folder folder)
    {
        yield return folder;
        foreach (var child in Folders.Where(f => f.ParentId == folder.Id && f.DeletedAt == null).ToList())
        foreach (var f in Subtree(child))
            yield return f;
    }

    private void CheckFolderNameFree(long accountId, long? parentId, string name, long? self)
    {
        if (Folders.Any(f => f.ClientId == accountId && f.ParentId == parentId && f.DeletedAt == null && f.Id != self
                             && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw ApiError.Invalid("name", "This folder name is already taken. Try another.");
    }

    /// <summary>Ids from the directory itself up to the account's root.</summary>
    private JArray PathIds(Folder folder)
    {
        var ids = new JArray();
        for (Folder? f = folder; f != null; f = f.ParentId is { } p ? Folders.FirstOrDefault(x => x.Id == p) : null)
            ids.Add(f.Id);
        return ids;
    }

    /// <summary>The directory shape (client-side DTO missing from the tree; see the README).</summary>
    private JObject FolderJson(Folder f, ISet<string> includes)
    {
        var json = new JObject
        {
            ["id"] = f.Id,
            ["parent_id"] = f.ParentId,
            ["client_id"] = f.ClientId,
            ["name"] = f.Name,
            ["kind"] = f.Kind,
            ["client_access_right"] = f.ClientAccessRight,
            ["is_sealed"] = f.IsSealed,
            ["directories_count"] = Folders.Count(c => c.ParentId == f.Id && c.DeletedAt == null),
            ["documents_count"] = Docs.Count(d => d.DocDirId == f.Id && d.DeletedAt == null),
            ["path_ids"] = PathIds(f),
            ["created_at"] = f.CreatedAt,
            ["updated_at"] = f.UpdatedAt,
        };
        if (includes.Contains("policy"))
        {
            var plain = f.Kind == null;
            json["policy"] = new JObject
            {
                ["can_create"] = true,
                ["can_update"] = plain,
                ["can_destroy"] = plain,
                ["can_move"] = plain,
                ["can_create_file_request"] = f.Kind != "silos_root",
                ["can_duplicate"] = plain,
                ["can_edit_user_access"] = f.Kind != "silos_root",
            };
        }

        if (includes.Contains("linked_with_organizers")) json["linked_with_organizers"] = f.LinkedWithOrganizers;
        return json;
    }

    // ---------------------------------------------------------------- documents

    private Doc DocOf(long accountId, long id, bool allowDeleted = false) =>
        Docs.FirstOrDefault(d => d.Id == id && d.ClientId == accountId && (allowDeleted || d.DeletedAt == null))
        ?? throw ApiError.NotFound("Document");

    /// <summary>GET /v3/firm/clients/{acc}/documents (q[doc_dir_id_eq]) and /v3/firm/documents (q[id_in][]).</summary>
    public JObject QueryDocuments(Session session, long? accountId, long? dirEq, IReadOnlyList<long> idIn, int per, int page,
        ISet<string> includes, string origin)
    {
        lock (_gate)
        {
            IEnumerable<Doc> query = Docs.Where(d => d.DeletedAt == null);
            if (accountId is { } acc)
            {
                AccountOf(session, acc);
                query = query.Where(d => d.ClientId == acc);
            }
            else
            {
                var firmAccounts = Accounts.Where(a => a.FirmId == session.Firm.Id).Select(a => a.Id).ToHashSet();
                query = query.Where(d => firmAccounts.Contains(d.ClientId));
            }

            if (dirEq is { } dir) query = query.Where(d => d.DocDirId == dir);
            if (idIn.Count > 0) query = query.Where(d => idIn.Contains(d.Id));
            var list = query.OrderBy(d => d.Id).ToList();
            return new JObject
            {
                ["documents"] = new JArray(list.Skip((page - 1) * per).Take(per).Select(d => DocumentV3Json(d, includes, origin))),
                ["meta"] = new JObject
                {
                    ["total_count"] = list.Count,
                    ["total_pages"] = (list.Count + per - 1) / per,
                    ["current_page"] = page,
                },
            };
        }
    }

    /// <summary>POST /v1/clients/{acc}/documents/batch_create.</summary>
    public JObject BatchCreate(Session session, long accountId, JObject body, string origin)
    {
        Account account;
        JObject result;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            if (!session.Membership.CanCreateDocument || account.Archived) throw ApiError.Forbidden("You cannot create documents here.");
            var items = body["documents"] as JArray;
            if (items == null || items.Count == 0) throw ApiError.Invalid("documents", "Documents can't be blank");
            var notify = (bool?)body["notify_client"] ?? false;
            var created = new List<Doc>();
            foreach (var item in items.OfType<JObject>())
            {
                var name = ((string?)item["name"])?.Trim();
                if (string.IsNullOrEmpty(name)) throw ApiError.Invalid("name", "Name can't be blank");
                var folder = FolderForDocuments(accountId, (string?)item["doc_dir_id"]);
                var blob = AttachableBlob(session, (string?)item["blob_signed_id"]);
                var now = DateTime.UtcNow;
                var doc = new Doc
                {
                    Id = NewId(),
                    ClientId = accountId,
                    DocDirId = folder.Id,
                    Name = name,
                    Notes = (string?)item["notes"],
                    BlobId = blob.SignedId,
                    BlobChangedAt = now,
                    IsESigned = (bool?)item["is_esigned"] ?? blob.IsESigned,
                    NotificationState = notify ? "sent" : "quiet",
                    CreatorActorId = session.Membership.ActorId,
                    CreatedAt = now,
                    UpdatedAt = now,
                    UploadedAt = now,
                };
                created.Add(doc);
            }

            Docs.AddRange(created);
            TreeChanged(account);
            result = new JObject
            {
                ["documents"] = new JArray(created.Select(d =>
                {
                    var json = DocumentV1Json(d, origin);
                    json["client"] = AccountJson(session, account, false, origin);
                    return json;
                })),
            };
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
        return result;
    }

    private Folder FolderForDocuments(long accountId, string? dirIdText)
    {
        if (!long.TryParse(dirIdText, out var dirId)) throw ApiError.Invalid("doc_dir_id", "Blank directory");
        var folder = Folders.FirstOrDefault(f => f.Id == dirId && f.ClientId == accountId && f.DeletedAt == null)
                     ?? throw ApiError.Invalid("doc_dir_id", "Blank directory");
        if (folder.Kind == "silos_root") throw ApiError.Invalid("doc_dir_id", "Documents cannot be stored in the client's root directory");
        return folder;
    }

    private Blob AttachableBlob(Session session, string? signedId)
    {
        if (string.IsNullOrEmpty(signedId) || !Blobs.TryGetValue(signedId, out var blob) || blob.FirmId != session.Firm.Id)
            throw ApiError.Invalid("blob_signed_id", "Blob can't be blank");
        if (blob.Status != "completed") throw ApiError.Invalid("blob_signed_id", $"Blob is not uploaded (status: {blob.Status})");
        return blob;
    }

    /// <summary>PATCH /v1/clients/{acc}/documents/{id}: a rename ({"document":{"file_name"}}, answers {"deleted_at"}) or an
    /// update ({"document":{"name","notes","blob_signed_id","doc_dir_id"}}, answers the bare v1 document).</summary>
    public JObject PatchDocument(Session session, long accountId, long id, JObject body, string origin)
    {
        Account account;
        JObject result;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            var fields = body["document"] as JObject ?? throw ApiError.Invalid("document", "Document can't be blank");
            if (fields.ContainsKey("file_name"))
            {
                // A rename reaches a document in the trash too; the answer says it was deleted.
                var doc = DocOf(accountId, id, allowDeleted: true);
                var name = ((string?)fields["file_name"])?.Trim();
                if (string.IsNullOrEmpty(name)) throw ApiError.Invalid("name", "Name can't be blank");
                if (doc.IsLocked) throw ApiError.Invalid("base", "Unable to update document with signature request");
                doc.Name = name;
                Touch(doc);
                result = new JObject { ["id"] = doc.Id, ["name"] = doc.Name, ["deleted_at"] = doc.DeletedAt };
            }
            else
            {
                var doc = DocOf(accountId, id, allowDeleted: true);
                if (doc.DeletedAt != null) throw new ApiError(422, "fail_to_update_deleted_document", "The document was deleted.");
                if (doc.IsLocked) throw ApiError.Invalid("base", "Unable to update document with signature request");
                if ((string?)fields["name"] is { } name)
                {
                    if (string.IsNullOrWhiteSpace(name)) throw ApiError.Invalid("name", "Name can't be blank");
                    doc.Name = name.Trim();
                }

                if (fields.ContainsKey("notes") && fields["notes"]!.Type != JTokenType.Null) doc.Notes = (string?)fields["notes"];
                if ((string?)fields["doc_dir_id"] is { } dirId) doc.DocDirId = FolderForDocuments(accountId, dirId).Id;
                if ((string?)fields["blob_signed_id"] is { } blobId)
                {
                    var blob = AttachableBlob(session, blobId);
                    doc.BlobId = blob.SignedId;
                    doc.BlobChangedAt = DateTime.UtcNow;
                    doc.UploadedAt = DateTime.UtcNow;
                    doc.IsESigned = blob.IsESigned;
                }

                Touch(doc);
                result = DocumentV1Json(doc, origin);
            }

            TreeChanged(account);
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
        return result;
    }

    public JObject GetDocumentV1(Session session, long accountId, long id, string origin)
    {
        lock (_gate)
        {
            AccountOf(session, accountId);
            return new JObject { ["document"] = DocumentV1Json(DocOf(accountId, id, allowDeleted: true), origin) };
        }
    }

    /// <summary>DELETE one document, or POST …/document_tree_nodes/batch_destroy: the documents go to the trash.</summary>
    public void DeleteDocuments(Session session, long accountId, IReadOnlyCollection<long> ids)
    {
        Account account;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            if (ids.Count == 0) throw ApiError.Invalid("document_ids", "Document ids can't be blank");
            var docs = ids.Select(id => DocOf(accountId, id)).ToList();
            if (docs.Any(d => d.IsLocked)) throw ApiError.Forbidden("A locked document cannot be deleted.");
            foreach (var doc in docs)
            {
                doc.DeletedAt = DateTime.UtcNow;
                Touch(doc);
            }

            TreeChanged(account);
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
    }

    /// <summary>POST /v1/clients/{acc}/documents/{id}/restore: the document leaves the trash.</summary>
    public JObject RestoreDocument(Session session, long accountId, long id, string origin)
    {
        Account account;
        JObject result;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            var doc = DocOf(accountId, id, allowDeleted: true);
            if (doc.DeletedAt == null) throw ApiError.Invalid("base", "The document is not deleted");
            if (!Folders.Any(f => f.Id == doc.DocDirId && f.DeletedAt == null)) throw ApiError.Invalid("doc_dir_id", "Blank directory");
            doc.DeletedAt = null;
            Touch(doc);
            TreeChanged(account);
            result = new JObject { ["document"] = DocumentV1Json(doc, origin) };
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
        return result;
    }

    /// <summary>POST /v1/clients/{acc}/document_tree_nodes/move with {"document_ids","directory_ids","target_client_id",
    /// "target_directory_id"}: moves documents and directories (with what they hold) to a directory, also of another account.</summary>
    public JObject MoveNodes(Session session, long accountId, JObject body)
    {
        Account source, target;
        List<long> movedDocs, movedDirs;
        lock (_gate)
        {
            source = AccountOf(session, accountId);
            var targetAccountId = (long?)body["target_client_id"] ?? accountId;
            target = AccountOf(session, targetAccountId);
            var targetDirId = (long?)body["target_directory_id"] ?? throw ApiError.Invalid("target_directory_id", "Blank directory");
            var targetDir = Folders.FirstOrDefault(f => f.Id == targetDirId && f.ClientId == target.Id && f.DeletedAt == null)
                            ?? throw ApiError.Invalid("target_directory_id", "Blank directory");
            var docIds = Longs(body["document_ids"]);
            var dirIds = Longs(body["directory_ids"]);
            if (docIds.Count + dirIds.Count == 0) throw ApiError.Invalid("base", "Nothing to move");

            var docs = docIds.Select(id =>
            {
                var doc = DocOf(accountId, id, allowDeleted: true);
                if (doc.DeletedAt != null) throw ApiError.Invalid("doc_dir_id", "Unable to move deleted document");
                if (doc.IsLocked) throw new ApiError(400, "blocked_to_move", $"Document '{doc.Name}' is locked by a signature request");
                return doc;
            }).ToList();
            if (docs.Count > 0 && targetDir.Kind == "silos_root")
                throw ApiError.Invalid("doc_dir_id", "Documents cannot be stored in the client's root directory");

            var dirs = dirIds.Select(id =>
            {
                var folder = FolderOf(accountId, id);
                if (folder.Kind != null) throw new ApiError(400, "blocked_to_move", $"Directory '{folder.Name}' cannot be moved");
                var subtree = Subtree(folder).ToList();
                if (subtree.Any(f => f.Id == targetDir.Id)) throw ApiError.Invalid("parent_id", "A directory cannot be moved into itself");
                if (Docs.Any(d => d.DeletedAt == null && d.IsLocked && subtree.Any(f => f.Id == d.DocDirId)))
                    throw new ApiError(400, "blocked_to_move", $"Directory '{folder.Name}' holds a locked document");
                CheckFolderNameFree(target.Id, targetDir.Id, folder.Name, folder.Id);
                return (folder, subtree);
            }).ToList();

            foreach (var doc in docs)
            {
                doc.ClientId = target.Id;
                doc.DocDirId = targetDir.Id;
                Touch(doc);
            }

            foreach (var (folder, subtree) in dirs)
            {
                folder.ParentId = targetDir.Id;
                foreach (var f in subtree)
                {
                    foreach (var d in Docs.Where(d => d.DocDirId == f.Id)) d.ClientId = target.Id;
                    f.ClientId = target.Id;
                    f.UpdatedAt = DateTime.UtcNow;
                }
            }

            TreeChanged(source);
            TreeChanged(target);
            movedDocs = docs.Select(d => d.Id).ToList();
            movedDirs = dirs.Select(d => d.folder.Id).ToList();
        }

        Raise(source.FirmId, source.Id, "tree_node_changed");
        if (target.Id != source.Id) Raise(target.FirmId, target.Id, "tree_node_changed");
        return new JObject
        {
            ["status"] = "completed",
            ["moved_document_ids"] = new JArray(movedDocs),
            ["moved_directory_ids"] = new JArray(movedDirs),
        };
    }

    /// <summary>Admin: renames a document as the web app would, and signals the tree change.</summary>
    public void AdminRenameDocument(long id, string name)
    {
        Account account;
        lock (_gate)
        {
            var doc = Docs.FirstOrDefault(d => d.Id == id && d.DeletedAt == null) ?? throw ApiError.NotFound("Document");
            if (string.IsNullOrWhiteSpace(name)) throw ApiError.Invalid("name", "Name can't be blank");
            doc.Name = name.Trim();
            Touch(doc);
            account = Accounts.First(a => a.Id == doc.ClientId);
            TreeChanged(account);
        }

        Raise(account.FirmId, account.Id, "tree_node_changed");
    }

    /// <summary>The client signs the document on the web: its completed signature request locks it.</summary>
    public void AdminLockDocument(long id)
    {
        Account account;
        lock (_gate)
        {
            var doc = Docs.FirstOrDefault(d => d.Id == id && d.DeletedAt == null) ?? throw ApiError.NotFound("Document");
            doc.IsLocked = true;
            doc.SignatureRequest = new SignatureRequestState();
            Touch(doc);
            account = Accounts.First(a => a.Id == doc.ClientId);
            TreeChanged(account);
        }

        Raise(account.FirmId, account.Id, "tree_node_changed");
    }

    /// <summary>The bytes of a document of the firm (legacy download path).</summary>
    public (Doc Doc, Blob Blob) DocumentContent(Session session, long accountId, long id)
    {
        lock (_gate)
        {
            AccountOf(session, accountId);
            var doc = DocOf(accountId, id);
            return (doc, Blobs[doc.BlobId]);
        }
    }

    /// <summary>The document behind a download_path, for the storage redirect.</summary>
    public Doc DocumentOfFirm(Session session, long id)
    {
        lock (_gate)
        {
            var doc = Docs.FirstOrDefault(d => d.Id == id && d.DeletedAt == null) ?? throw ApiError.NotFound("Document");
            AccountOf(session, doc.ClientId);
            return doc;
        }
    }

    private void Touch(Doc doc)
    {
        doc.UpdatedAt = DateTime.UtcNow;
        Interlocked.Increment(ref _lastDocumentActionId);
    }

    private static string DownloadPath(Doc d, string origin) => $"{origin}/api/v3/firm/documents/{d.Id}/download";

    private JObject DocumentPolicy(Doc d)
    {
        var reasons = new JObject();
        if (d.SignatureRequest != null)
        {
            reasons["can_cancel_signature_request"] = new JObject
            {
                ["name"] = "signature_request_" + d.SignatureRequest.State,
                ["message"] = $"A {d.SignatureRequest.State} signature request cannot be cancelled.",
            };
        }

        return new JObject
        {
            ["can_update"] = !d.IsLocked,
            ["can_destroy"] = !d.IsLocked,
            ["can_move"] = !d.IsLocked,
            ["can_unlock"] = false,
            ["can_download"] = true,
            ["can_create_signature_request"] = d.SignatureRequest == null,
            ["can_cancel_signature_request"] = false,
            ["reasons"] = reasons,
        };
    }

    /// <summary>The v3 document shape (DocumentV3); the included parts only when asked for with includes[].</summary>
    private JObject DocumentV3Json(Doc d, ISet<string> includes, string origin)
    {
        var blob = Blobs[d.BlobId];
        var json = new JObject
        {
            ["id"] = d.Id,
            ["client_id"] = d.ClientId,
            ["name"] = d.Name,
            ["notes"] = d.Notes,
            ["doc_dir_id"] = d.DocDirId,
            ["created_at"] = d.CreatedAt,
            ["updated_at"] = d.UpdatedAt,
            ["uploaded_at"] = d.UploadedAt,
            ["file_size"] = blob.Data?.Length ?? 0,
            ["blob_signed_id"] = d.BlobId,
            ["is_esigned"] = d.IsESigned,
            ["is_locked"] = d.IsLocked,
            ["is_blocked_to_move"] = d.IsLocked,
            ["is_sealed"] = d.SignatureRequest?.SignatureStatus == "signed",
            ["seen_by_receiver"] = d.SeenByReceiver,
            ["is_approved"] = false,
            ["is_disapproved"] = false,
            ["is_need_approval"] = false,
            ["is_pending_approval"] = false,
            ["disapprove_reason"] = null,
            ["is_viewed_by_current_actor"] = true,
            ["notification_state"] = d.NotificationState,
            ["voided_at"] = null,
        };
        if (includes.Contains("policy")) json["policy"] = DocumentPolicy(d);
        if (includes.Contains("checksum")) json["checksum"] = blob.Checksum;
        if (includes.Contains("blob_changed_at")) json["blob_changed_at"] = new DateTimeOffset(d.BlobChangedAt).ToUnixTimeSeconds();
        if (includes.Contains("download_path")) json["download_path"] = DownloadPath(d, origin);
        if (includes.Contains("creator")) json["creator"] = CreatorJson(d);
        if (includes.Contains("is_pending_payment")) json["is_pending_payment"] = false;
        if (includes.Contains("pending_payment")) json["pending_payment_since"] = null;
        if (includes.Contains("bills")) json["bills"] = new JArray();
        if (includes.Contains("tags")) json["tags"] = new JArray();
        if (includes.Contains("datev_document")) json["datev_document"] = null;
        if (includes.Contains("voider")) json["voider"] = null;
        foreach (var signer in new[] { "signer_type", "signer_email", "signer_name", "signer_avatar_sm_path", "signer_order" })
            if (includes.Contains(signer)) json[signer] = null;
        if (includes.Contains("signature_request"))
        {
            json["signature_request"] = d.SignatureRequest is { } s
                ? new JObject
                {
                    ["created_at"] = s.CreatedAt,
                    ["updated_at"] = s.UpdatedAt,
                    ["state"] = s.State,
                    ["signature_status"] = s.SignatureStatus,
                    ["has_any_answer"] = s.SignatureStatus != "created",
                    ["kind"] = s.Kind,
                    ["kba_required"] = s.KbaRequired,
                    ["is_pending_sign_from_current_user"] = false,
                }
                : null;
        }

        if (includes.Contains("tax_return"))
        {
            json["tax_return"] = TaxReturns.FirstOrDefault(t => t.Id == d.TaxReturnId) is { } tr
                ? new JObject { ["id"] = tr.Id, ["preparation_state"] = tr.PreparationState }
                : null;
        }

        return json;
    }

    private JObject? CreatorJson(Doc d)
    {
        var user = Users.FirstOrDefault(u => u.Memberships.Any(m => m.ActorId == d.CreatorActorId));
        if (user == null) return null;
        var parts = user.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new JObject
        {
            ["full_name"] = user.FullName,
            ["short_name"] = parts.Length > 1 ? $"{parts[0]} {parts[^1][0]}." : user.FullName,
        };
    }

    /// <summary>The v1 document shape (DocumentDtoV1, and GetDocumentsItem without "client").</summary>
    private JObject DocumentV1Json(Doc d, string origin) => new()
    {
        ["id"] = d.Id,
        ["name"] = d.Name,
        ["notes"] = d.Notes,
        ["doc_dir_id"] = d.DocDirId,
        ["client_id"] = d.ClientId,
        ["creator_type"] = "Employee",
        ["creator_id"] = d.CreatorActorId,
        ["seen_by_receiver"] = d.SeenByReceiver,
        ["need_approval"] = false,
        ["created_at"] = d.CreatedAt,
        ["updated_at"] = d.UpdatedAt,
        ["uploaded_at"] = d.UploadedAt,
        ["deleted_at"] = d.DeletedAt,
        ["restore_path"] = d.DeletedAt == null ? null : $"/api/v1/clients/{d.ClientId}/documents/{d.Id}/restore",
        ["last_document_action_id"] = Interlocked.Read(ref _lastDocumentActionId),
        ["approval_state"] = "none",
        ["disapproval_feedback"] = new JArray(),
        ["need_notify_on_client_viewed"] = false,
        ["converting_to_png_for_signature"] = false,
        ["notification_state"] = d.NotificationState,
        ["is_approved"] = false,
        ["is_disapproved"] = false,
        ["is_sealed"] = d.SignatureRequest?.SignatureStatus == "signed",
        ["is_pending_approval"] = false,
        ["has_approval"] = false,
        ["disapprove_reason"] = null,
        ["disapproved_at"] = null,
        ["created_by_client"] = false,
        ["is_need_approval"] = false,
        ["void_reason"] = null,
        ["voided_at"] = null,
        ["is_signed"] = d.IsESigned,
        ["is_locked"] = d.IsLocked,
        ["is_blocked_to_move"] = d.IsLocked,
        ["is_pending_payment"] = false,
        ["pending_payment_since"] = null,
        ["download_path"] = DownloadPath(d, origin),
        ["blob_signed_id"] = d.BlobId,
    };

    // ---------------------------------------------------------------- tax returns

    /// <summary>POST /v1/clients/{acc}/tax_returns with {"tax_return":{"client_id","document_id"}}.</summary>
    public JObject CreateTaxReturn(Session session, long accountId, JObject body)
    {
        Account account;
        TaxReturn taxReturn;
        lock (_gate)
        {
            account = AccountOf(session, accountId);
            if (!FlagsOf(session.Firm).GetValueOrDefault("tax_return_delivery"))
                throw ApiError.Forbidden("Tax return delivery is not enabled for the firm.");
            var documentId = (long?)(body["tax_return"] as JObject)?["document_id"] ?? throw ApiError.Invalid("document_id", "Document can't be blank");
            var doc = Docs.FirstOrDefault(d => d.Id == documentId && d.ClientId == accountId && d.DeletedAt == null)
                      ?? throw ApiError.Invalid("document_id", "Document can't be blank");
            if (doc.TaxReturnId != null) throw ApiError.Invalid("document_id", "Document has already been taken");
            taxReturn = new TaxReturn { Id = NewId(), ClientId = accountId, DocumentId = documentId };
            TaxReturns.Add(taxReturn);
            doc.TaxReturnId = taxReturn.Id;
            Touch(doc);
            TreeChanged(account);
        }

        Raise(account.FirmId, accountId, "tree_node_changed");
        return new JObject
        {
            ["tax_return"] = new JObject
            {
                ["id"] = taxReturn.Id,
                ["client_id"] = taxReturn.ClientId,
                ["document_id"] = taxReturn.DocumentId,
                ["preparation_state"] = taxReturn.PreparationState,
            },
        };
    }

    // ---------------------------------------------------------------- firm, actor, flags

    public Dictionary<string, bool> FlagsOf(Firm? firm)
    {
        var flags = new Dictionary<string, bool>(Seed.FeatureFlags);
        if (firm != null)
            foreach (var (name, enabled) in firm.FeatureFlags) flags[name] = enabled;
        return flags;
    }

    /// <summary>GET /v1/feature_flags: the firm's flags when the call carries a token, else the service's defaults.</summary>
    public JObject FeatureFlags(Firm? firm) => new()
    {
        ["feature_flags"] = new JArray(FlagsOf(firm).Select(f => new JObject
        {
            ["name"] = f.Key,
            ["enabled"] = f.Value,
            ["unavailability_reason"] = f.Value
                ? null
                : new JObject { ["name"] = "disabled_for_firm", ["message"] = "The feature is not enabled for this firm." },
        })),
    };

    public JObject CurrentActor(Session s, ISet<string> includes)
    {
        var json = new JObject
        {
            ["actor_id"] = s.Membership.ActorId,
            ["actor_type"] = s.Membership.ActorType,
            ["full_name"] = s.User.FullName,
            ["firm"] = new JObject
            {
                ["id"] = s.Firm.Id,
                ["name"] = s.Firm.Name,
                ["is_stripe_connected"] = s.Firm.IsStripeConnected,
                ["payments_provider"] = s.Firm.PaymentsProvider,
                ["owner"] = new JObject { ["full_name"] = s.Firm.OwnerFullName },
            },
        };
        if (includes.Contains("user")) json["user"] = new JObject { ["id"] = s.User.Id, ["email"] = s.User.Email };
        if (includes.Contains("policy"))
            json["policy"] = new JObject { ["can_create_document"] = s.Membership.CanCreateDocument, ["can_create_directory"] = s.Membership.CanCreateDirectory };
        return json;
    }

    public JObject FirmLicense(Session s, ISet<string> includes)
    {
        var firm = new JObject
        {
            ["id"] = s.Firm.Id,
            ["name"] = s.Firm.Name,
            ["subdomain"] = s.Firm.Subdomain,
            ["trial_expires_at"] = s.Firm.TrialExpiresAt,
            ["trial_type"] = s.Firm.TrialType,
        };
        if (includes.Contains("subscription"))
        {
            firm["subscription"] = s.Firm.Subscription is { } sub
                ? new JObject { ["status"] = sub.Status, ["type"] = sub.Type, ["expires_at"] = sub.ExpiresAt }
                : null;
        }

        return new JObject { ["firm"] = firm };
    }

    /// <summary>GET /v1/subdomains?value_eq=: the firm that owns a subdomain (none for an empty value).</summary>
    public JObject Subdomains(string? value)
    {
        var firms = string.IsNullOrEmpty(value) ? [] : Firms.Where(f => f.Subdomain == value).ToList();
        return new JObject
        {
            ["subdomains"] = new JArray(firms.Select(f => new JObject
            {
                ["value"] = f.Subdomain,
                ["firm"] = new JObject { ["id"] = f.Id.ToString(), ["name"] = f.Name, ["subdomain"] = f.Subdomain },
            })),
            ["meta"] = new JObject { ["total_count"] = firms.Count },
        };
    }
}
