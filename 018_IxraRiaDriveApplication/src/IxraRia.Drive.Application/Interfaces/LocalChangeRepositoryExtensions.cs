using System;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Extensions for <see cref="ILocalChangeRepository"/>.
/// </summary>
public static class LocalChangeRepositoryExtensions
{
	/// <summary>Gets a change by id; throws when it does not exist.</summary>
	public static Services.Sync.Outcome.LocalChange GetById(this ILocalChangeRepository localChangeRepository, Guid changeId)
	{
		// Unlike FindById, a miss throws a plain Exception naming the id, so callers cannot catch
		// a narrower type.
		if (!localChangeRepository.TryGetById(changeId, out var ch))
		{
			throw new System.Exception($"Cannot find item by id '{changeId}'.");
		}

		return ch;
	}

	/// <summary>Finds a change by id; returns <c>null</c> when it does not exist.</summary>
	public static Services.Sync.Outcome.LocalChange FindById(this ILocalChangeRepository localChangeRepository, Guid changeId)
	{
		// The bool is not checked, so on a miss this returns whatever the out argument holds.
		localChangeRepository.TryGetById(changeId, out var ch);
		return ch;
	}
}
