/*
 * Protocol Buffers message types for a UI automation RPC service. ElementRequest and
 * FindElementRequest each hold an automation id and a window id as strings, and
 * ElementActionResponse holds a UiActionResult and a detail string. For the wire format, WriteTo
 * and MergeFrom(CodedInputStream) hand the message to the Google.Protobuf stream, which calls back
 * into the explicit InternalWriteTo and InternalMergeFrom methods. A field holding its default
 * (empty string or Unspecified) is left off the wire, and CalculateSize skips exactly the same
 * fields so the predicted length matches the written bytes. Tags the parser does not recognise are
 * kept in _unknownFields and written back out, so a parse-then-write round trip preserves them.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace IxraRia.External.RpcServer.Generated;

/// <summary>
/// The debugger shows the same JSON diagnostic text that ToString produces.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
internal sealed class ElementRequest : IMessage<ElementRequest>, IMessage, IEquatable<ElementRequest>, IDeepCloneable<ElementRequest>, IBufferMessage
{
    /// <summary>
    /// Field numbers match the tags used below: a tag is (field number &lt;&lt; 3) | wire type, so
    /// field 1 as a length-delimited string gives tag 10 and field 2 gives 18.
    /// </summary>
    public const int AutomationIdFieldNumber = 1;
    public const int WindowIdFieldNumber = 2;

    /// <summary>
    /// Each parse gets a fresh instance from this factory, so parsed messages never share state.
    /// </summary>
    private static readonly MessageParser<ElementRequest> _parser = new(() => new ElementRequest());

    /// <summary>
    /// Stays null until an unrecognised field is read or merged in, which is why every use of it
    /// checks for null.
    /// </summary>
    private UnknownFieldSet? _unknownFields;
    private string _automationId = "";
    private string _windowId = "";

    public ElementRequest()
    {
    }

    /// <summary>
    /// Strings are immutable and can be shared, but the unknown-field set is cloned so that later
    /// changes to one message's unknown fields do not show up in the other.
    /// </summary>
    public ElementRequest(ElementRequest other) : this()
    {
        _automationId = other._automationId;
        _windowId = other._windowId;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public static MessageParser<ElementRequest> Parser => _parser;

    /// <summary>
    /// Index 0 ties this class to the first message type in the reflection descriptor, so the order
    /// of types there must match.
    /// </summary>
    public static MessageDescriptor Descriptor => UiAutomationServiceReflection.Descriptor.MessageTypes[0];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public string AutomationId
    {
        get => _automationId;
        // CheckNotNull throws on null, so the backing field is never null, and the Length checks
        // in sizing, writing and hashing rely on that.
        set => _automationId = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string WindowId
    {
        get => _windowId;
        set => _windowId = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public ElementRequest Clone() => new(this);

    public override bool Equals(object? other) => Equals(other as ElementRequest);

    /// <summary>
    /// Fields are compared by value, and unknown fields must also match, so two requests with equal
    /// ids but different unread fields are not equal.
    /// </summary>
    public bool Equals(ElementRequest? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (AutomationId != other.AutomationId)
        {
            return false;
        }

        if (WindowId != other.WindowId)
        {
            return false;
        }

        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts from 1 and XORs in only non-empty fields; Equals treats empty strings like any other
    /// value, and equal messages still get equal hashes because both skip the same empty fields.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = 1;
        if (AutomationId.Length != 0)
        {
            hash ^= AutomationId.GetHashCode();
        }

        if (WindowId.Length != 0)
        {
            hash ^= WindowId.GetHashCode();
        }

        if (_unknownFields is not null)
        {
            hash ^= _unknownFields.GetHashCode();
        }

        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Called by the stream after WriteTo; the field order here, 1 then 2 then unknown fields, is
    /// the order the bytes appear on the wire.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (AutomationId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(AutomationId);
        }

        if (WindowId.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(WindowId);
        }

        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Each present field costs one tag byte, since tags 10 and 18 are below 128 and fit in one
    /// varint byte, plus the string's length prefix and UTF-8 bytes. For example, AutomationId "ok"
    /// with an empty WindowId gives 1 + (1 + 2) = 4.
    /// </summary>
    public int CalculateSize()
    {
        var size = 0;
        if (AutomationId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(AutomationId);
        }

        if (WindowId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(WindowId);
        }

        if (_unknownFields is not null)
        {
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    /// <summary>
    /// Only non-empty values from other overwrite this message, so a merge can add or replace an id
    /// but cannot clear one back to empty; a null other changes nothing.
    /// </summary>
    public void MergeFrom(ElementRequest other)
    {
        if (other is null)
        {
            return;
        }

        if (other.AutomationId.Length != 0)
        {
            AutomationId = other.AutomationId;
        }

        if (other.WindowId.Length != 0)
        {
            WindowId = other.WindowId;
        }

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Reads tags until the input ends, where ReadTag returns 0, and assigns each known field; a
    /// repeated field simply overwrites the earlier value.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group, so reading stops here and control returns to
            // the enclosing parser when this message is nested as a group.
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                case 10:
                    AutomationId = input.ReadString();
                    break;
                case 18:
                    WindowId = input.ReadString();
                    break;
                // Any other tag is stored with its raw contents rather than dropped, so it
                // survives a later WriteTo.
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
internal sealed class ElementActionResponse : IMessage<ElementActionResponse>, IMessage, IEquatable<ElementActionResponse>, IDeepCloneable<ElementActionResponse>, IBufferMessage
{
    public const int ResultFieldNumber = 1;
    public const int DetailFieldNumber = 2;

    private static readonly MessageParser<ElementActionResponse> _parser = new(() => new ElementActionResponse());

    private UnknownFieldSet? _unknownFields;
    /// <summary>
    /// Unspecified is the enum default; like an empty string, it counts as absent and is never
    /// written.
    /// </summary>
    private UiActionResult _result = UiActionResult.Unspecified;
    private string _detail = "";

    public ElementActionResponse()
    {
    }

    public ElementActionResponse(ElementActionResponse other) : this()
    {
        _result = other._result;
        _detail = other._detail;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public static MessageParser<ElementActionResponse> Parser => _parser;

    /// <summary>
    /// Index 1 is the second message type in the reflection descriptor.
    /// </summary>
    public static MessageDescriptor Descriptor => UiAutomationServiceReflection.Descriptor.MessageTypes[1];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public UiActionResult Result
    {
        get => _result;
        // Any enum value, including a number with no named member, is accepted without checks.
        set => _result = value;
    }

    public string Detail
    {
        get => _detail;
        set => _detail = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public ElementActionResponse Clone() => new(this);

    public override bool Equals(object? other) => Equals(other as ElementActionResponse);

    public bool Equals(ElementActionResponse? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (Result != other.Result)
        {
            return false;
        }

        if (Detail != other.Detail)
        {
            return false;
        }

        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        // Result is left out of the hash when Unspecified, matching its omission from the wire.
        if (Result != UiActionResult.Unspecified)
        {
            hash ^= Result.GetHashCode();
        }

        if (Detail.Length != 0)
        {
            hash ^= Detail.GetHashCode();
        }

        if (_unknownFields is not null)
        {
            hash ^= _unknownFields.GetHashCode();
        }

        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Result is field 1 with varint wire type 0, giving tag 8, and the enum is written as its
        // integer value.
        if (Result != UiActionResult.Unspecified)
        {
            output.WriteRawTag(8);
            output.WriteEnum((int)Result);
        }

        if (Detail.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Detail);
        }

        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (Result != UiActionResult.Unspecified)
        {
            // The enum's size is the varint length of its integer value plus one tag byte, so a
            // result of 1 adds 1 + 1 = 2 bytes.
            size += 1 + CodedOutputStream.ComputeEnumSize((int)Result);
        }

        if (Detail.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(Detail);
        }

        if (_unknownFields is not null)
        {
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    public void MergeFrom(ElementActionResponse other)
    {
        if (other is null)
        {
            return;
        }

        // An Unspecified result in other leaves this message's result unchanged, so merging cannot
        // reset it to Unspecified.
        if (other.Result != UiActionResult.Unspecified)
        {
            Result = other.Result;
        }

        if (other.Detail.Length != 0)
        {
            Detail = other.Detail;
        }

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                // The raw integer is cast to UiActionResult, so a number this build does not name
                // is still kept and written back out.
                case 8:
                    Result = (UiActionResult)input.ReadEnum();
                    break;
                case 18:
                    Detail = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Same two string fields and field numbers as ElementRequest, but a separate type with its own
/// descriptor slot.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
internal sealed class FindElementRequest : IMessage<FindElementRequest>, IMessage, IEquatable<FindElementRequest>, IDeepCloneable<FindElementRequest>, IBufferMessage
{
    public const int AutomationIdFieldNumber = 1;
    public const int WindowIdFieldNumber = 2;

    private static readonly MessageParser<FindElementRequest> _parser = new(() => new FindElementRequest());

    private UnknownFieldSet? _unknownFields;
    private string _automationId = "";
    private string _windowId = "";

    public FindElementRequest()
    {
    }

    public FindElementRequest(FindElementRequest other) : this()
    {
        _automationId = other._automationId;
        _windowId = other._windowId;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public static MessageParser<FindElementRequest> Parser => _parser;

    /// <summary>
    /// Index 2 is the third message type in the reflection descriptor.
    /// </summary>
    public static MessageDescriptor Descriptor => UiAutomationServiceReflection.Descriptor.MessageTypes[2];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public string AutomationId
    {
        get => _automationId;
        set => _automationId = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string WindowId
    {
        get => _windowId;
        set => _windowId = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public FindElementRequest Clone() => new(this);

    public override bool Equals(object? other) => Equals(other as FindElementRequest);

    /// <summary>
    /// Unknown fields count toward equality, just as in ElementRequest.
    /// </summary>
    public bool Equals(FindElementRequest? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (AutomationId != other.AutomationId)
        {
            return false;
        }

        if (WindowId != other.WindowId)
        {
            return false;
        }

        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        if (AutomationId.Length != 0)
        {
            hash ^= AutomationId.GetHashCode();
        }

        if (WindowId.Length != 0)
        {
            hash ^= WindowId.GetHashCode();
        }

        if (_unknownFields is not null)
        {
            hash ^= _unknownFields.GetHashCode();
        }

        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// The wire layout is the same as ElementRequest, so bytes from one class parse into the other
    /// with the same field values.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (AutomationId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(AutomationId);
        }

        if (WindowId.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(WindowId);
        }

        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Must skip the same empty fields as InternalWriteTo, or the reported size will not match the
    /// bytes written.
    /// </summary>
    public int CalculateSize()
    {
        var size = 0;
        if (AutomationId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(AutomationId);
        }

        if (WindowId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(WindowId);
        }

        if (_unknownFields is not null)
        {
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    /// <summary>
    /// Non-empty values win and empty ones are ignored, so merging a default instance changes
    /// nothing except possibly the unknown fields.
    /// </summary>
    public void MergeFrom(FindElementRequest other)
    {
        if (other is null)
        {
            return;
        }

        if (other.AutomationId.Length != 0)
        {
            AutomationId = other.AutomationId;
        }

        if (other.WindowId.Length != 0)
        {
            WindowId = other.WindowId;
        }

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// End-of-group tags, known fields and unknown tags are handled the same way as in
    /// ElementRequest.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                case 10:
                    AutomationId = input.ReadString();
                    break;
                case 18:
                    WindowId = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
