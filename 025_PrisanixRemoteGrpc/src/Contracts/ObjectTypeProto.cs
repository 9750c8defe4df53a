/*
 * Declares the protobuf enum of object kinds used in the remote contracts. Each member carries its
 * proto spelling in OriginalName, so protobuf reflection and JSON formatting use that name rather
 * than the C# one.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Prisanix.Remote.Grpc.Contracts {

  #region Enums
  public enum ObjectTypeProto {
    /// <summary>
    /// Zero is the protobuf default, so an unset or absent field reads back as
    /// ObjectTypeUnspecified rather than as any real kind.
    /// </summary>
    [pbr::OriginalName("OBJECT_TYPE_UNSPECIFIED")] ObjectTypeUnspecified = 0,
    [pbr::OriginalName("OBJECT_TYPE_CONSTANTS")] ObjectTypeConstants = 1,
    [pbr::OriginalName("OBJECT_TYPE_DICTIONARY")] ObjectTypeDictionary = 2,
    [pbr::OriginalName("OBJECT_TYPE_DOCUMENT")] ObjectTypeDocument = 3,
    [pbr::OriginalName("OBJECT_TYPE_DOCUMENT_HEADER")] ObjectTypeDocumentHeader = 4,
    [pbr::OriginalName("OBJECT_TYPE_STORAGE")] ObjectTypeStorage = 5,
    [pbr::OriginalName("OBJECT_TYPE_REGISTER")] ObjectTypeRegister = 6,
    [pbr::OriginalName("OBJECT_TYPE_ATTACHMENT")] ObjectTypeAttachment = 7,
    [pbr::OriginalName("OBJECT_TYPE_ATTACHMENTS")] ObjectTypeAttachments = 8,
  }

  #endregion

}
#endregion
