/*
 * Tells which kind of file a provenance event concerns.
 */
namespace GalteVex.V2.Core.Storage;

public enum ProvenanceFileKind
{
    UserFile,
    History,
}
