using Prisanix.Core;

// ParametrizedObject looks for its types (configuration, forms, templates) only in assemblies that carry this mark.
[assembly: HaveParametrizedObject]
