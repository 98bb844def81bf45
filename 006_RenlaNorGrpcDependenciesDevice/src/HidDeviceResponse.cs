/*
 * Defines HidDeviceResponse, a protobuf message with thirteen fields: seven nullable string
 * wrappers where null means unset, two plain strings (ReleaseNumber, DeviceKey) that default to ""
 * and reject null, an int32, a repeated string list, a Timestamp and a nested DeviceCatalogEntry.
 * Serialization goes from WriteTo into InternalWriteTo, and parsing goes from
 * MergeFrom(CodedInputStream) into InternalMergeFrom. CalculateSize must count exactly the bytes
 * InternalWriteTo emits, condition for condition. Tags not recognized during parsing are kept in
 * _unknownFields and written back out, so a parse-and-write round trip keeps them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace RenlaNor.GrpcDependencies.Device {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class HidDeviceResponse : pb::IMessage<HidDeviceResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser is shared by all callers; its factory creates an empty instance that parsing then
    /// fills through MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<HidDeviceResponse> _parser = new pb::MessageParser<HidDeviceResponse>(() => new HidDeviceResponse());
    /// <summary>
    /// Stays null until an unrecognized tag is parsed or merged in, and every use below checks for
    /// null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<HidDeviceResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // MessageTypes lists the schema's messages in declaration order, so index 7 is only correct
      // while this message keeps that position.
      get { return global::RenlaNor.GrpcDependencies.Device.DeviceserviceReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public HidDeviceResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public HidDeviceResponse(HidDeviceResponse other) : this() {
      // Strings are immutable, so sharing them is enough; only the list and the two message fields
      // need real copies below.
      ProductId = other.ProductId;
      VendorId = other.VendorId;
      // Assigns the backing field directly and skips CheckNotNull, because the source value is
      // already non-null.
      releaseNumber_ = other.releaseNumber_;
      releaseNumberBcd_ = other.releaseNumberBcd_;
      Manufacturer = other.Manufacturer;
      SerialNumber = other.SerialNumber;
      // Clone gives this copy its own list, so adding ports to one message does not change the
      // other.
      serialPorts_ = other.serialPorts_.Clone();
      FriendlyName = other.FriendlyName;
      ProductName = other.ProductName;
      ClientName = other.ClientName;
      // Deep copy when set, null when unset, so the copy never shares a mutable Timestamp with the
      // source.
      lastTimeUpdated_ = other.lastTimeUpdated_ != null ? other.lastTimeUpdated_.Clone() : null;
      catalogEntry_ = other.catalogEntry_ != null ? other.catalogEntry_.Clone() : null;
      deviceKey_ = other.deviceKey_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public HidDeviceResponse Clone() {
      return new HidDeviceResponse(this);
    }

    /// <summary>Field number for the "productId" field.</summary>
    public const int ProductIdFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1 shifted left three bits with wire type 2. The wrapper codec writes the
    /// value as a nested wrapper message, so an unset null and a set "" stay distinguishable on the
    /// wire.
    /// </summary>
    private static readonly pb::FieldCodec<string> _single_productId_codec = pb::FieldCodec.ForClassWrapper<string>(10);
    private string productId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProductId {
      get { return productId_; }
      set {
        productId_ = value;
      }
    }

    /// <summary>Field number for the "vendorId" field.</summary>
    public const int VendorIdFieldNumber = 2;
    private static readonly pb::FieldCodec<string> _single_vendorId_codec = pb::FieldCodec.ForClassWrapper<string>(18);
    private string vendorId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string VendorId {
      get { return vendorId_; }
      set {
        vendorId_ = value;
      }
    }

    /// <summary>Field number for the "releaseNumber" field.</summary>
    public const int ReleaseNumberFieldNumber = 3;
    /// <summary>
    /// A plain proto3 string starts as "" and is never null; "" counts as the default and is not
    /// serialized.
    /// </summary>
    private string releaseNumber_ = "";
    /// <summary>
    ///string ReleaseNumber
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ReleaseNumber {
      get { return releaseNumber_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, so callers clear this field by
        // assigning "".
        releaseNumber_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "releaseNumberBcd" field.</summary>
    public const int ReleaseNumberBcdFieldNumber = 4;
    /// <summary>
    /// Written as a varint; a negative value takes ten bytes on the wire, and 0 is the default and
    /// is not written at all.
    /// </summary>
    private int releaseNumberBcd_;
    /// <summary>
    ///int32 ReleaseNumberBCD
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int ReleaseNumberBcd {
      get { return releaseNumberBcd_; }
      set {
        releaseNumberBcd_ = value;
      }
    }

    /// <summary>Field number for the "manufacturer" field.</summary>
    public const int ManufacturerFieldNumber = 5;
    private static readonly pb::FieldCodec<string> _single_manufacturer_codec = pb::FieldCodec.ForClassWrapper<string>(42);
    private string manufacturer_;
    /// <summary>
    ///string Manufacturer
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Manufacturer {
      get { return manufacturer_; }
      set {
        manufacturer_ = value;
      }
    }

    /// <summary>Field number for the "serialNumber" field.</summary>
    public const int SerialNumberFieldNumber = 6;
    private static readonly pb::FieldCodec<string> _single_serialNumber_codec = pb::FieldCodec.ForClassWrapper<string>(50);
    private string serialNumber_;
    /// <summary>
    ///string SerialNumber
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SerialNumber {
      get { return serialNumber_; }
      set {
        serialNumber_ = value;
      }
    }

    /// <summary>Field number for the "serialPorts" field.</summary>
    public const int SerialPortsFieldNumber = 7;
    /// <summary>
    /// Tag 58 is field 7 with wire type 2. Each element is written as its own tag and string, not
    /// as a wrapper message.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_serialPorts_codec
        = pb::FieldCodec.ForString(58);
    /// <summary>
    /// Readonly with no setter: callers edit this list in place, and MergeFrom appends to it rather
    /// than replacing it.
    /// </summary>
    private readonly pbc::RepeatedField<string> serialPorts_ = new pbc::RepeatedField<string>();
    /// <summary>
    ///repeated string SerialPorts
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<string> SerialPorts {
      get { return serialPorts_; }
    }

    /// <summary>Field number for the "friendlyName" field.</summary>
    public const int FriendlyNameFieldNumber = 8;
    private static readonly pb::FieldCodec<string> _single_friendlyName_codec = pb::FieldCodec.ForClassWrapper<string>(66);
    private string friendlyName_;
    /// <summary>
    ///string FriendlyName
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string FriendlyName {
      get { return friendlyName_; }
      set {
        friendlyName_ = value;
      }
    }

    /// <summary>Field number for the "productName" field.</summary>
    public const int ProductNameFieldNumber = 9;
    private static readonly pb::FieldCodec<string> _single_productName_codec = pb::FieldCodec.ForClassWrapper<string>(74);
    private string productName_;
    /// <summary>
    ///string ProductName
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ProductName {
      get { return productName_; }
      set {
        productName_ = value;
      }
    }

    /// <summary>Field number for the "clientName" field.</summary>
    public const int ClientNameFieldNumber = 10;
    private static readonly pb::FieldCodec<string> _single_clientName_codec = pb::FieldCodec.ForClassWrapper<string>(82);
    private string clientName_;
    /// <summary>
    ///string ClientName
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ClientName {
      get { return clientName_; }
      set {
        clientName_ = value;
      }
    }

    /// <summary>Field number for the "lastTimeUpdated" field.</summary>
    public const int LastTimeUpdatedFieldNumber = 11;
    /// <summary>
    /// Null means unset. The setter keeps the caller's instance without copying it, so later
    /// changes to that Timestamp show through here.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.Timestamp lastTimeUpdated_;
    /// <summary>
    ///google.protobuf.Timestamp LastTimeUpdated
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Google.Protobuf.WellKnownTypes.Timestamp LastTimeUpdated {
      get { return lastTimeUpdated_; }
      set {
        lastTimeUpdated_ = value;
      }
    }

    /// <summary>Field number for the "catalogEntry" field.</summary>
    public const int CatalogEntryFieldNumber = 12;
    /// <summary>
    /// Same null-means-unset rule as LastTimeUpdated; the instance is held by reference until Clone
    /// or the copy constructor deep-copies it.
    /// </summary>
    private global::RenlaNor.GrpcDependencies.Device.DeviceCatalogEntry catalogEntry_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::RenlaNor.GrpcDependencies.Device.DeviceCatalogEntry CatalogEntry {
      get { return catalogEntry_; }
      set {
        catalogEntry_ = value;
      }
    }

    /// <summary>Field number for the "deviceKey" field.</summary>
    public const int DeviceKeyFieldNumber = 13;
    /// <summary>
    /// Plain string like ReleaseNumber: it defaults to "", is never null and is omitted from output
    /// when empty.
    /// </summary>
    private string deviceKey_ = "";
    /// <summary>
    ///string DeviceKey
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DeviceKey {
      get { return deviceKey_; }
      set {
        // Rejects null with ArgumentNullException, which keeps the DeviceKey.Length checks below
        // from ever meeting null.
        deviceKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // A null or a non-HidDeviceResponse argument becomes null through the cast, and the typed
      // overload then returns false.
      return Equals(other as HidDeviceResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(HidDeviceResponse other) {
      // Checks null first and then identity, so comparing an instance with itself skips the field
      // walk.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String != compares by value, and for wrapper fields null and "" count as different,
      // matching how they serialize.
      if (ProductId != other.ProductId) return false;
      if (VendorId != other.VendorId) return false;
      if (ReleaseNumber != other.ReleaseNumber) return false;
      if (ReleaseNumberBcd != other.ReleaseNumberBcd) return false;
      if (Manufacturer != other.Manufacturer) return false;
      if (SerialNumber != other.SerialNumber) return false;
      // RepeatedField equality compares element by element in order, so the same ports in a
      // different order are unequal.
      if(!serialPorts_.Equals(other.serialPorts_)) return false;
      if (FriendlyName != other.FriendlyName) return false;
      if (ProductName != other.ProductName) return false;
      if (ClientName != other.ClientName) return false;
      // object.Equals handles null on either side: two unset timestamps are equal, and one unset
      // against one set is unequal.
      if (!object.Equals(LastTimeUpdated, other.LastTimeUpdated)) return false;
      if (!object.Equals(CatalogEntry, other.CatalogEntry)) return false;
      if (DeviceKey != other.DeviceKey) return false;
      // Unknown fields count too, so two messages that parsed different unrecognized tags are
      // unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // XORs in only the fields that differ from their default, so a message with every field at
      // its default hashes to 1.
      int hash = 1;
      if (productId_ != null) hash ^= ProductId.GetHashCode();
      if (vendorId_ != null) hash ^= VendorId.GetHashCode();
      // Empty plain strings are skipped, consistent with them not being serialized.
      if (ReleaseNumber.Length != 0) hash ^= ReleaseNumber.GetHashCode();
      if (ReleaseNumberBcd != 0) hash ^= ReleaseNumberBcd.GetHashCode();
      if (manufacturer_ != null) hash ^= Manufacturer.GetHashCode();
      if (serialNumber_ != null) hash ^= SerialNumber.GetHashCode();
      hash ^= serialPorts_.GetHashCode();
      if (friendlyName_ != null) hash ^= FriendlyName.GetHashCode();
      if (productName_ != null) hash ^= ProductName.GetHashCode();
      if (clientName_ != null) hash ^= ClientName.GetHashCode();
      if (lastTimeUpdated_ != null) hash ^= LastTimeUpdated.GetHashCode();
      if (catalogEntry_ != null) hash ^= CatalogEntry.GetHashCode();
      if (DeviceKey.Length != 0) hash ^= DeviceKey.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces JSON text for debugging and logging, not the wire format.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage sends the work to InternalWriteTo, which writes the fields in ascending
      // field-number order.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // A null wrapper is skipped entirely, but a wrapper holding "" is still written, so the
      // receiver sees it as set.
      if (productId_ != null) {
        _single_productId_codec.WriteTagAndValue(ref output, ProductId);
      }
      if (vendorId_ != null) {
        _single_vendorId_codec.WriteTagAndValue(ref output, VendorId);
      }
      if (ReleaseNumber.Length != 0) {
        // Tag 26 is field 3 with wire type 2: length-delimited UTF-8 text.
        output.WriteRawTag(26);
        output.WriteString(ReleaseNumber);
      }
      if (ReleaseNumberBcd != 0) {
        // Tag 32 is field 4 with wire type 0, a varint.
        output.WriteRawTag(32);
        output.WriteInt32(ReleaseNumberBcd);
      }
      if (manufacturer_ != null) {
        _single_manufacturer_codec.WriteTagAndValue(ref output, Manufacturer);
      }
      if (serialNumber_ != null) {
        _single_serialNumber_codec.WriteTagAndValue(ref output, SerialNumber);
      }
      // An empty list writes nothing. Otherwise each port is written with tag 58.
      serialPorts_.WriteTo(ref output, _repeated_serialPorts_codec);
      if (friendlyName_ != null) {
        _single_friendlyName_codec.WriteTagAndValue(ref output, FriendlyName);
      }
      if (productName_ != null) {
        _single_productName_codec.WriteTagAndValue(ref output, ProductName);
      }
      if (clientName_ != null) {
        _single_clientName_codec.WriteTagAndValue(ref output, ClientName);
      }
      if (lastTimeUpdated_ != null) {
        // Tag 90 is field 11. WriteMessage writes the nested message's length and then its bytes.
        output.WriteRawTag(90);
        output.WriteMessage(LastTimeUpdated);
      }
      if (catalogEntry_ != null) {
        // Tag 98 is field 12, written the same way as the timestamp.
        output.WriteRawTag(98);
        output.WriteMessage(CatalogEntry);
      }
      if (DeviceKey.Length != 0) {
        // Tag 106 is field 13. Like ReleaseNumber it is written only when non-empty.
        output.WriteRawTag(106);
        output.WriteString(DeviceKey);
      }
      if (_unknownFields != null) {
        // Unknown fields always go last, after all known fields, whatever their position in the
        // parsed input.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Every branch here must mirror a branch in InternalWriteTo, because callers size buffers
      // from this result before writing.
      int size = 0;
      if (productId_ != null) {
        size += _single_productId_codec.CalculateSizeWithTag(ProductId);
      }
      if (vendorId_ != null) {
        size += _single_vendorId_codec.CalculateSizeWithTag(VendorId);
      }
      if (ReleaseNumber.Length != 0) {
        // The 1 is the tag byte. Every tag in this message is below 128, so each tag is a one-byte
        // varint. For example, ReleaseNumber "1.0" costs 1 + 1 (length) + 3 = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ReleaseNumber);
      }
      if (ReleaseNumberBcd != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ReleaseNumberBcd);
      }
      if (manufacturer_ != null) {
        size += _single_manufacturer_codec.CalculateSizeWithTag(Manufacturer);
      }
      if (serialNumber_ != null) {
        size += _single_serialNumber_codec.CalculateSizeWithTag(SerialNumber);
      }
      size += serialPorts_.CalculateSize(_repeated_serialPorts_codec);
      if (friendlyName_ != null) {
        size += _single_friendlyName_codec.CalculateSizeWithTag(FriendlyName);
      }
      if (productName_ != null) {
        size += _single_productName_codec.CalculateSizeWithTag(ProductName);
      }
      if (clientName_ != null) {
        size += _single_clientName_codec.CalculateSizeWithTag(ClientName);
      }
      if (lastTimeUpdated_ != null) {
        // ComputeMessageSize already includes the nested message's length prefix, so only the tag
        // byte is added here.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(LastTimeUpdated);
      }
      if (catalogEntry_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CatalogEntry);
      }
      if (DeviceKey.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceKey);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(HidDeviceResponse other) {
      // Merging from null leaves this instance unchanged instead of throwing.
      if (other == null) {
        return;
      }
      if (other.productId_ != null) {
        // A set value in other replaces this one, except that an empty string does not overwrite
        // an existing value. With this "A" and other "", the result stays "A". With this null and
        // other "", it becomes "".
        if (productId_ == null || other.ProductId != "") {
          ProductId = other.ProductId;
        }
      }
      if (other.vendorId_ != null) {
        if (vendorId_ == null || other.VendorId != "") {
          VendorId = other.VendorId;
        }
      }
      // Plain fields copy only non-default values, so a merge can never reset ReleaseNumber to ""
      // or ReleaseNumberBcd to 0.
      if (other.ReleaseNumber.Length != 0) {
        ReleaseNumber = other.ReleaseNumber;
      }
      if (other.ReleaseNumberBcd != 0) {
        ReleaseNumberBcd = other.ReleaseNumberBcd;
      }
      if (other.manufacturer_ != null) {
        if (manufacturer_ == null || other.Manufacturer != "") {
          Manufacturer = other.Manufacturer;
        }
      }
      if (other.serialNumber_ != null) {
        if (serialNumber_ == null || other.SerialNumber != "") {
          SerialNumber = other.SerialNumber;
        }
      }
      // Appends rather than replaces, so merging the same source twice duplicates every port.
      serialPorts_.Add(other.serialPorts_);
      if (other.friendlyName_ != null) {
        if (friendlyName_ == null || other.FriendlyName != "") {
          FriendlyName = other.FriendlyName;
        }
      }
      if (other.productName_ != null) {
        if (productName_ == null || other.ProductName != "") {
          ProductName = other.ProductName;
        }
      }
      if (other.clientName_ != null) {
        if (clientName_ == null || other.ClientName != "") {
          ClientName = other.ClientName;
        }
      }
      if (other.lastTimeUpdated_ != null) {
        // Creates a fresh Timestamp when none exists, so other's instance is never shared. An
        // existing one is merged into field by field rather than replaced.
        if (lastTimeUpdated_ == null) {
          LastTimeUpdated = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        LastTimeUpdated.MergeFrom(other.LastTimeUpdated);
      }
      if (other.catalogEntry_ != null) {
        if (catalogEntry_ == null) {
          CatalogEntry = new global::RenlaNor.GrpcDependencies.Device.DeviceCatalogEntry();
        }
        CatalogEntry.MergeFrom(other.CatalogEntry);
      }
      if (other.DeviceKey.Length != 0) {
        DeviceKey = other.DeviceKey;
      }
      // Combines both unknown-field sets. The result stays null only when both are null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage sends the work to InternalMergeFrom. Parsing into a message that already
      // has values merges into them.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        // A tag with wire type 4 closes a group, so parsing stops there and lets the enclosing
        // reader take over.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
            default:
              // Any tag not listed below, including a known field number with an unexpected wire
              // type, is kept in _unknownFields rather than dropped.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            case 10: {
              string value = _single_productId_codec.Read(ref input);
              // Same rule as MergeFrom: when field 1 appears several times, the last non-empty
              // value wins, and "" only sets it when it was still null.
              if (productId_ == null || value != "") {
                ProductId = value;
              }
              break;
            }
            case 18: {
              string value = _single_vendorId_codec.Read(ref input);
              if (vendorId_ == null || value != "") {
                VendorId = value;
              }
              break;
            }
            case 26: {
              // The last occurrence wins, even an empty one. ReadString never yields null, so the
              // setter's null check cannot throw here.
              ReleaseNumber = input.ReadString();
              break;
            }
            case 32: {
              ReleaseNumberBcd = input.ReadInt32();
              break;
            }
            case 42: {
              string value = _single_manufacturer_codec.Read(ref input);
              if (manufacturer_ == null || value != "") {
                Manufacturer = value;
              }
              break;
            }
            case 50: {
              string value = _single_serialNumber_codec.Read(ref input);
              if (serialNumber_ == null || value != "") {
                SerialNumber = value;
              }
              break;
            }
            case 58: {
              // Adds the string from each occurrence of tag 58 to the end of the list, keeping any
              // ports already present.
              serialPorts_.AddEntriesFrom(ref input, _repeated_serialPorts_codec);
              break;
            }
            case 66: {
              string value = _single_friendlyName_codec.Read(ref input);
              if (friendlyName_ == null || value != "") {
                FriendlyName = value;
              }
              break;
            }
            case 74: {
              string value = _single_productName_codec.Read(ref input);
              if (productName_ == null || value != "") {
                ProductName = value;
              }
              break;
            }
            case 82: {
              string value = _single_clientName_codec.Read(ref input);
              if (clientName_ == null || value != "") {
                ClientName = value;
              }
              break;
            }
            case 90: {
              // Repeated occurrences of field 11 merge into the same Timestamp instance instead of
              // replacing it, as protobuf requires for message fields.
              if (lastTimeUpdated_ == null) {
                LastTimeUpdated = new global::Google.Protobuf.WellKnownTypes.Timestamp();
              }
              input.ReadMessage(LastTimeUpdated);
              break;
            }
            case 98: {
              // Same create-then-merge pattern as the timestamp, so split occurrences of field 12
              // combine into one DeviceCatalogEntry.
              if (catalogEntry_ == null) {
                CatalogEntry = new global::RenlaNor.GrpcDependencies.Device.DeviceCatalogEntry();
              }
              input.ReadMessage(CatalogEntry);
              break;
            }
            case 106: {
              // Like ReleaseNumber, the last occurrence of tag 106 wins outright.
              DeviceKey = input.ReadString();
              break;
            }
          }
      }
    }
  }

  #endregion

}

#endregion
