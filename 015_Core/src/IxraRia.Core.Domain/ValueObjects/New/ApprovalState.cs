/*
 * Approval states; NoState is 0, so an unset value reads as NoState.
 */
namespace IxraRia.Core.Domain.ValueObjects.New;


public enum ApprovalState
{
	NoState = 0,
	Pending,
	Approved,
	Disapproved
}
