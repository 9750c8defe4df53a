#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Prisanix.Remote.Grpc.Contracts {

  /// <summary>
  /// Reflection information for the remote service contract.
  /// </summary>
  public static class PrisanixRemoteReflection {

    /// <summary>
    /// Assigned exactly once, by the static constructor, and never reassigned. The runtime runs
    /// that constructor before the first access to any static member of this class, so readers of
    /// Descriptor do not see the field unset. If the constructor throws while decoding or building,
    /// the type stays uninitialised. Every later access to the class then throws
    /// TypeInitializationException instead of returning null.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// File descriptor of the remote service contract.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the same shared FileDescriptor instance on every call rather than building a new
      // one. The first read of this property is what triggers the static constructor, so the cost
      // of decoding and building the descriptor falls on that first caller. Any failure during
      // that build also surfaces at that first read.
      get { return descriptor; }
    }

    /// <summary>
    /// The order of steps matters. The descriptor bytes must exist before FromGeneratedCode can
    /// parse them. The dependency descriptors are read while the argument array is built, which
    /// forces the well-known types' own reflection classes to initialise first. Those dependencies
    /// must correspond to the imports recorded in the descriptor bytes, or building the file
    /// descriptor fails. The CLR guarantees this constructor runs once even when several threads
    /// touch the class at the same time.
    /// </summary>
    static PrisanixRemoteReflection() {
      // The Base64 text is split into many string literals that string.Concat joins into one
      // string before decoding. Line breaks between chunks therefore never reach
      // Convert.FromBase64String. The decoded bytes are the serialized descriptor that
      // FromGeneratedCode parses. Editing any chunk changes the decoded bytes as a whole. A stray
      // character or lost padding makes FromBase64String throw FormatException, which here becomes
      // a TypeInitializationException for the class.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChpQcm90b3Mva2F5YWxhX3JlbW90ZS5wcm90bxINa2F5YWxhLnJlbW90ZRob",
            "Z29vZ2xlL3Byb3RvYnVmL2VtcHR5LnByb3RvGh5nb29nbGUvcHJvdG9idWYv",
            "d3JhcHBlcnMucHJvdG8aH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJv",
            "dG8iJAoPQ2xpZW50SWRSZXF1ZXN0EhEKCWNsaWVudF9pZBgBIAEoCSIgChBF",
            "dmVudERhdGFNZXNzYWdlEgwKBGRhdGEYASABKAwiHAoMQnl0ZXNSZXF1ZXN0",
            "EgwKBGRhdGEYASABKAwiHQoNQnl0ZXNSZXNwb25zZRIMCgRkYXRhGAEgASgM",
            "Iq0BChBHZXRPYmplY3RSZXF1ZXN0EiwKBHR5cGUYASABKA4yHi5rYXlhbGEu",
            "cmVtb3RlLk9iamVjdFR5cGVQcm90bxIpCgRjb2RlGAIgASgLMhsuZ29vZ2xl",
            "LnByb3RvYnVmLkludDMyVmFsdWUSKwoFY29kZTIYAyABKAsyHC5nb29nbGUu",
            "cHJvdG9idWYuU3RyaW5nVmFsdWUSEwoLb2JqZWN0X25hbWUYBCABKAkiVwoY",
            "UHJvY2Vzc0RvY3VtZW50VG9SZXF1ZXN0EhAKCGRvY19kYXRhGAEgASgMEhEK",
            "CXRvX3N0YXR1cxgCIAEoBRIWCg5jaGVja19zZXF1ZW5jZRgDIAEoCCIcCgtH",
            "dWlkUmVxdWVzdBINCgV2YWx1ZRgBIAEoCSJCChxGaW5kU2VxdWVuY2VEb2N1",
            "bWVudHNSZXF1ZXN0EhAKCGRvY19jb2RlGAEgASgJEhAKCHJlZ19uYW1lGAIg",
            "ASgJIkgKD0dldFBhcmFtUmVxdWVzdBISCgpwYXJhbV9uYW1lGAEgASgJEhEK",
            "CXVzZXJfY29kZRgCIAEoCRIOCgZ0YXJnZXQYAyABKAkiWgoPU2V0UGFyYW1S",
            "ZXF1ZXN0EhIKCnBhcmFtX25hbWUYASABKAkSEQoJdXNlcl9jb2RlGAIgASgJ",
            "Eg4KBnRhcmdldBgDIAEoCRIQCghvYmpfZGF0YRgEIAEoDCI8ChFTYXZlQ29u",
            "ZmlnUmVxdWVzdBIMCgRjb2RlGAEgASgJEgsKA2V4dBgCIAEoCRIMCgRkYXRh",
            "GAMgASgMIksKDFdyaXRlUmVxdWVzdBIMCgR0eXBlGAEgASgFEg4KBnNvdXJj",
            "ZRgCIAEoCRIPCgdtZXNzYWdlGAMgASgJEgwKBGRhdGEYBCABKAwi1AEKFUxv",
            "YWRMb2dSZWNvcmRzUmVxdWVzdBIpCgVzdGFydBgBIAEoCzIaLmdvb2dsZS5w",
            "cm90b2J1Zi5UaW1lc3RhbXASJwoDZW5kGAIgASgLMhouZ29vZ2xlLnByb3Rv",
            "YnVmLlRpbWVzdGFtcBINCgV0eXBlcxgDIAMoBRIOCgZzb3VyY2UYBCABKAkS",
            "EAoIa2V5d29yZHMYBSABKAkSEAoIb2JqX2NvZGUYBiABKAkSEAoIb2JqX25h",
            "bWUYByABKAkSEgoKZmllbGRfbmFtZRgIIAEoCSI5ChdMb2FkQXVkaXRSZWNv",
            "cmRzUmVxdWVzdBIKCgJpZBgBIAEoCRISCgpmaWVsZF9uYW1lGAIgASgJIjAK",
            "C0xvY2tSZXF1ZXN0EhMKC29iamVjdF9uYW1lGAEgASgJEgwKBGNvZGUYAiAB",
            "KAkiNwoRQ2xlYXJMb2Nrc1JlcXVlc3QSEQoJdXNlcl9jb2RlGAEgASgJEg8K",
            "B3NlY29uZHMYAiABKAUiJwoTQ2hlY2tWZXJzaW9uUmVxdWVzdBIQCgh2ZXJz",
            "aW9ucxgBIAMoCSI2ChZJbnN0YWxsZWRNb2R1bGVSZXF1ZXN0Eg4KBm1vZHVs",
            "ZRgBIAEoDBIMCgRkYXRhGAIgASgMIiMKElN0cmluZ0xpc3RSZXNwb25zZRIN",
            "CgVpdGVtcxgBIAMoCSIhChBHdWlkTGlzdFJlc3BvbnNlEg0KBWl0ZW1zGAEg",
            "AygJIj0KEERhdGVUaW1lUmVzcG9uc2USKQoFdmFsdWUYASABKAsyGi5nb29n",
            "bGUucHJvdG9idWYuVGltZXN0YW1wKowCCg9PYmplY3RUeXBlUHJvdG8SGwoX",
            "T0JKRUNUX1RZUEVfVU5TUEVDSUZJRUQQABIZChVPQkpFQ1RfVFlQRV9DT05T",
            "VEFOVFMQARIaChZPQkpFQ1RfVFlQRV9ESUNUSU9OQVJZEAISGAoUT0JKRUNU",
            "X1RZUEVfRE9DVU1FTlQQAxIfChtPQkpFQ1RfVFlQRV9ET0NVTUVOVF9IRUFE",
            "RVIQBBIXChNPQkpFQ1RfVFlQRV9TVE9SQUdFEAUSGAoUT0JKRUNUX1RZUEVf",
            "UkVHSVNURVIQBhIaChZPQkpFQ1RfVFlQRV9BVFRBQ0hNRU5UEAcSGwoXT0JK",
            "RUNUX1RZUEVfQVRUQUNITUVOVFMQCDK8HQoTS2F5YWxhUmVtb3RlU2Vydmlj",
            "ZRJMChJKb2luVG9Ob3RpZmljYXRpb24SHi5rYXlhbGEucmVtb3RlLkNsaWVu",
            "dElkUmVxdWVzdBoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJUCg9TdWJzY3Jp",
            "YmVFdmVudHMSHi5rYXlhbGEucmVtb3RlLkNsaWVudElkUmVxdWVzdBofLmth",
            "eWFsYS5yZW1vdGUuRXZlbnREYXRhTWVzc2FnZTABEkEKClJhaXNlRXZlbnQS",
            "Gy5rYXlhbGEucmVtb3RlLkJ5dGVzUmVxdWVzdBoWLmdvb2dsZS5wcm90b2J1",
            "Zi5FbXB0eRJGCg5HZXRDb250ZXh0TmFtZRIWLmdvb2dsZS5wcm90b2J1Zi5F",
            "bXB0eRocLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRJDCgtHZXRNZXRh",
            "ZGF0YRIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRocLmtheWFsYS5yZW1vdGUu",
            "Qnl0ZXNSZXNwb25zZRJJCg5HZXROb3dEYXRlVGltZRIWLmdvb2dsZS5wcm90",
            "b2J1Zi5FbXB0eRofLmtheWFsYS5yZW1vdGUuRGF0ZVRpbWVSZXNwb25zZRJK",
            "CglHZXRPYmplY3QSHy5rYXlhbGEucmVtb3RlLkdldE9iamVjdFJlcXVlc3Qa",
            "HC5rYXlhbGEucmVtb3RlLkJ5dGVzUmVzcG9uc2USRwoKU2F2ZU9iamVjdBIb",
            "LmtheWFsYS5yZW1vdGUuQnl0ZXNSZXF1ZXN0Ghwua2F5YWxhLnJlbW90ZS5C",
            "eXRlc1Jlc3BvbnNlElMKFUxvYWRBbGxEaWN0aW9uYXJ5RGF0YRIcLmdvb2ds",
            "ZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRocLmtheWFsYS5yZW1vdGUuQnl0ZXNS",
            "ZXNwb25zZRJaChFQcm9jZXNzRG9jdW1lbnRUbxInLmtheWFsYS5yZW1vdGUu",
            "UHJvY2Vzc0RvY3VtZW50VG9SZXF1ZXN0Ghwua2F5YWxhLnJlbW90ZS5CeXRl",
            "c1Jlc3BvbnNlElcKFkdldEFjdHVhbFJlZ2lzdGVyTmFtZXMSGi5rYXlhbGEu",
            "cmVtb3RlLkd1aWRSZXF1ZXN0GiEua2F5YWxhLnJlbW90ZS5TdHJpbmdMaXN0",
            "UmVzcG9uc2USZQoVRmluZFNlcXVlbmNlRG9jdW1lbnRzEisua2F5YWxhLnJl",
            "bW90ZS5GaW5kU2VxdWVuY2VEb2N1bWVudHNSZXF1ZXN0Gh8ua2F5YWxhLnJl",
            "bW90ZS5HdWlkTGlzdFJlc3BvbnNlEkkKDEV4ZWN1dGVRdWVyeRIbLmtheWFs",
            "YS5yZW1vdGUuQnl0ZXNSZXF1ZXN0Ghwua2F5YWxhLnJlbW90ZS5CeXRlc1Jl",
            "c3BvbnNlEkgKCEdldFBhcmFtEh4ua2F5YWxhLnJlbW90ZS5HZXRQYXJhbVJl",
            "cXVlc3QaHC5rYXlhbGEucmVtb3RlLkJ5dGVzUmVzcG9uc2USQgoIU2V0UGFy",
            "YW0SHi5rYXlhbGEucmVtb3RlLlNldFBhcmFtUmVxdWVzdBoWLmdvb2dsZS5w",
            "cm90b2J1Zi5FbXB0eRJICgpHZXRDb25maWdzEhwuZ29vZ2xlLnByb3RvYnVm",
            "LlN0cmluZ1ZhbHVlGhwua2F5YWxhLnJlbW90ZS5CeXRlc1Jlc3BvbnNlEkYK",
            "ClNhdmVDb25maWcSIC5rYXlhbGEucmVtb3RlLlNhdmVDb25maWdSZXF1ZXN0",
            "GhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5ElYKE0dldEFsbFJlc291cmNlTmFt",
            "ZXMSHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUaIS5rYXlhbGEucmVt",
            "b3RlLlN0cmluZ0xpc3RSZXNwb25zZRJQChJHZXRSZXNvdXJjZUFzQnl0ZXMS",
            "HC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUaHC5rYXlhbGEucmVtb3Rl",
            "LkJ5dGVzUmVzcG9uc2USPAoFV3JpdGUSGy5rYXlhbGEucmVtb3RlLldyaXRl",
            "UmVxdWVzdBoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJICgtMb2FkU291cmNl",
            "cxIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRohLmtheWFsYS5yZW1vdGUuU3Ry",
            "aW5nTGlzdFJlc3BvbnNlElQKDkxvYWRMb2dSZWNvcmRzEiQua2F5YWxhLnJl",
            "bW90ZS5Mb2FkTG9nUmVjb3Jkc1JlcXVlc3QaHC5rYXlhbGEucmVtb3RlLkJ5",
            "dGVzUmVzcG9uc2USWAoQTG9hZEF1ZGl0UmVjb3JkcxImLmtheWFsYS5yZW1v",
            "dGUuTG9hZEF1ZGl0UmVjb3Jkc1JlcXVlc3QaHC5rYXlhbGEucmVtb3RlLkJ5",
            "dGVzUmVzcG9uc2USQAoIR2V0VXNlcnMSFi5nb29nbGUucHJvdG9idWYuRW1w",
            "dHkaHC5rYXlhbGEucmVtb3RlLkJ5dGVzUmVzcG9uc2USRQoNR2V0SW50ZXJm",
            "YWNlcxIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRocLmtheWFsYS5yZW1vdGUu",
            "Qnl0ZXNSZXNwb25zZRJKChJHZXRQZXJtaXNzaW9uc1NldHMSFi5nb29nbGUu",
            "cHJvdG9idWYuRW1wdHkaHC5rYXlhbGEucmVtb3RlLkJ5dGVzUmVzcG9uc2US",
            "QgoKR2V0TWFya2VycxIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRocLmtheWFs",
            "YS5yZW1vdGUuQnl0ZXNSZXNwb25zZRJACghHZXRSb2xlcxIWLmdvb2dsZS5w",
            "cm90b2J1Zi5FbXB0eRocLmtheWFsYS5yZW1vdGUuQnl0ZXNSZXNwb25zZRJJ",
            "Cg1HZXRVc2VyQnlDb2RlEhoua2F5YWxhLnJlbW90ZS5HdWlkUmVxdWVzdBoc",
            "LmtheWFsYS5yZW1vdGUuQnl0ZXNSZXNwb25zZRJBCgpVcGRhdGVVc2VyEhsu",
            "a2F5YWxhLnJlbW90ZS5CeXRlc1JlcXVlc3QaFi5nb29nbGUucHJvdG9idWYu",
            "RW1wdHkSQAoKRGVsZXRlVXNlchIaLmtheWFsYS5yZW1vdGUuR3VpZFJlcXVl",
            "c3QaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSQwoLR2V0U2VydmljZXMSFi5n",
            "b29nbGUucHJvdG9idWYuRW1wdHkaHC5rYXlhbGEucmVtb3RlLkJ5dGVzUmVz",
            "cG9uc2USSgoNSW52b2tlU2VydmljZRIbLmtheWFsYS5yZW1vdGUuQnl0ZXNS",
            "ZXF1ZXN0Ghwua2F5YWxhLnJlbW90ZS5CeXRlc1Jlc3BvbnNlEkEKB1RyeUxv",
            "Y2sSGi5rYXlhbGEucmVtb3RlLkxvY2tSZXF1ZXN0GhouZ29vZ2xlLnByb3Rv",
            "YnVmLkJvb2xWYWx1ZRJFCgtUcnlMb2NrVXNlchIaLmtheWFsYS5yZW1vdGUu",
            "R3VpZFJlcXVlc3QaGi5nb29nbGUucHJvdG9idWYuQm9vbFZhbHVlEkEKC1Jl",
            "bGVhc2VMb2NrEhoua2F5YWxhLnJlbW90ZS5Mb2NrUmVxdWVzdBoWLmdvb2ds",
            "ZS5wcm90b2J1Zi5FbXB0eRJGCgpDbGVhckxvY2tzEiAua2F5YWxhLnJlbW90",
            "ZS5DbGVhckxvY2tzUmVxdWVzdBoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJB",
            "CgtVcGRhdGVMb2NrcxIaLmtheWFsYS5yZW1vdGUuR3VpZFJlcXVlc3QaFi5n",
            "b29nbGUucHJvdG9idWYuRW1wdHkSRwoRRmFzdENoZWNrRGF0YWJhc2USFi5n",
            "b29nbGUucHJvdG9idWYuRW1wdHkaGi5nb29nbGUucHJvdG9idWYuQm9vbFZh",
            "bHVlEkoKEElzRGF0YWJhc2VMb2NrZWQSGi5rYXlhbGEucmVtb3RlLkd1aWRS",
            "ZXF1ZXN0GhouZ29vZ2xlLnByb3RvYnVmLkJvb2xWYWx1ZRJCCgxMb2NrRGF0",
            "YWJhc2USGi5rYXlhbGEucmVtb3RlLkd1aWRSZXF1ZXN0GhYuZ29vZ2xlLnBy",
            "b3RvYnVmLkVtcHR5EkUKD1JlbGVhc2VEYXRhYmFzZRIaLmtheWFsYS5yZW1v",
            "dGUuR3VpZFJlcXVlc3QaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSSgoSR2V0",
            "RGF0YWJhc2VDaGFuZ2VzEhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5Ghwua2F5",
            "YWxhLnJlbW90ZS5CeXRlc1Jlc3BvbnNlEkYKFEFwcGx5RGF0YWJhc2VDaGFu",
            "Z2VzEhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5GhYuZ29vZ2xlLnByb3RvYnVm",
            "LkVtcHR5Ek4KDENoZWNrVmVyc2lvbhIiLmtheWFsYS5yZW1vdGUuQ2hlY2tW",
            "ZXJzaW9uUmVxdWVzdBoaLmdvb2dsZS5wcm90b2J1Zi5Cb29sVmFsdWUSRgoO",
            "R2V0TGljZW5zZUluZm8SFi5nb29nbGUucHJvdG9idWYuRW1wdHkaHC5nb29n",
            "bGUucHJvdG9idWYuU3RyaW5nVmFsdWUSSwoOSW5zdGFsbExpY2Vuc2USGy5r",
            "YXlhbGEucmVtb3RlLkJ5dGVzUmVxdWVzdBocLmdvb2dsZS5wcm90b2J1Zi5T",
            "dHJpbmdWYWx1ZRJLChNHZXRJbnN0YWxsZWRNb2R1bGVzEhYuZ29vZ2xlLnBy",
            "b3RvYnVmLkVtcHR5Ghwua2F5YWxhLnJlbW90ZS5CeXRlc1Jlc3BvbnNlElAK",
            "D0luc3RhbGxlZE1vZHVsZRIlLmtheWFsYS5yZW1vdGUuSW5zdGFsbGVkTW9k",
            "dWxlUmVxdWVzdBoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJHChFVbkluc3Rh",
            "bGxlZE1vZHVsZRIaLmtheWFsYS5yZW1vdGUuR3VpZFJlcXVlc3QaFi5nb29n",
            "bGUucHJvdG9idWYuRW1wdHlCH6oCHEtheWFsYS5SZW1vdGUuR3JwYy5Db250",
            "cmFjdHNiBnByb3RvMw=="));
      // FromGeneratedCode takes the descriptor bytes, the dependency descriptors and a
      // GeneratedClrTypeInfo tree. In that tree, the first array names the one top-level enum
      // type, ObjectTypeProto, and null means no file-level extensions. The array that follows
      // holds 21 entries, matched by position to the message types declared in the descriptor.
      // Each entry gives the CLR class, its static Parser, and one property name per field in
      // field order, for example four names for GetObjectRequest and eight for
      // LoadLogRecordsRequest, including "Types_" as it stands. The four trailing nulls declare no
      // oneofs, nested enums, extensions or nested messages. Reordering or dropping an entry or a
      // name breaks this positional match.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] {
            global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor,
            global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor,
            global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor,
          },
          new pbr::GeneratedClrTypeInfo(new[] { typeof(global::Prisanix.Remote.Grpc.Contracts.ObjectTypeProto), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.ClientIdRequest), global::Prisanix.Remote.Grpc.Contracts.ClientIdRequest.Parser, new[] { "ClientId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.EventDataMessage), global::Prisanix.Remote.Grpc.Contracts.EventDataMessage.Parser, new[] { "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.BytesRequest), global::Prisanix.Remote.Grpc.Contracts.BytesRequest.Parser, new[] { "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.BytesResponse), global::Prisanix.Remote.Grpc.Contracts.BytesResponse.Parser, new[] { "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.GetObjectRequest), global::Prisanix.Remote.Grpc.Contracts.GetObjectRequest.Parser, new[] { "Type", "Code", "Code2", "ObjectName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.ProcessDocumentToRequest), global::Prisanix.Remote.Grpc.Contracts.ProcessDocumentToRequest.Parser, new[] { "DocData", "ToStatus", "CheckSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.GuidRequest), global::Prisanix.Remote.Grpc.Contracts.GuidRequest.Parser, new[] { "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.FindSequenceDocumentsRequest), global::Prisanix.Remote.Grpc.Contracts.FindSequenceDocumentsRequest.Parser, new[] { "DocCode", "RegName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.GetParamRequest), global::Prisanix.Remote.Grpc.Contracts.GetParamRequest.Parser, new[] { "ParamName", "UserCode", "Target" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.SetParamRequest), global::Prisanix.Remote.Grpc.Contracts.SetParamRequest.Parser, new[] { "ParamName", "UserCode", "Target", "ObjData" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.SaveConfigRequest), global::Prisanix.Remote.Grpc.Contracts.SaveConfigRequest.Parser, new[] { "Code", "Ext", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.WriteRequest), global::Prisanix.Remote.Grpc.Contracts.WriteRequest.Parser, new[] { "Type", "Source", "Message", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest), global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest.Parser, new[] { "Start", "End", "Types_", "Source", "Keywords", "ObjCode", "ObjName", "FieldName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest), global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest.Parser, new[] { "Id", "FieldName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.LockRequest), global::Prisanix.Remote.Grpc.Contracts.LockRequest.Parser, new[] { "ObjectName", "Code" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.ClearLocksRequest), global::Prisanix.Remote.Grpc.Contracts.ClearLocksRequest.Parser, new[] { "UserCode", "Seconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.CheckVersionRequest), global::Prisanix.Remote.Grpc.Contracts.CheckVersionRequest.Parser, new[] { "Versions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest), global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest.Parser, new[] { "Module", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.StringListResponse), global::Prisanix.Remote.Grpc.Contracts.StringListResponse.Parser, new[] { "Items" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.GuidListResponse), global::Prisanix.Remote.Grpc.Contracts.GuidListResponse.Parser, new[] { "Items" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Prisanix.Remote.Grpc.Contracts.DateTimeResponse), global::Prisanix.Remote.Grpc.Contracts.DateTimeResponse.Parser, new[] { "Value" }, null, null, null, null)
          }));
    }
  }
}

#endregion Designer generated code
