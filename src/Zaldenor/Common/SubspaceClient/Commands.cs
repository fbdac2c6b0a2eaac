/*
 * Names three client commands: Version, Print and Export.
 */
using System;

namespace Zaldenor.Common.SubspaceClient {
    public enum Commands {
        Version, Print, Export
    };
}
