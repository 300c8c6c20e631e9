/*
 * Flag enums and an assertion enum for code annotation attributes. Composite members combine bits,
 * so tests should use HasFlag or masks rather than equality.
 */
using System;

namespace CalibrationUtilityTool.Annotations {
    [Flags]
    public enum ImplicitUseTargetFlags {
        /// <summary>
        /// Default refers to Itself, so both have the value 1.
        /// </summary>
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }

    [Flags]
    public enum ImplicitUseKindFlags {
        /// <summary>
        /// Access, Assign and InstantiatedWithFixedConstructorSignature give 1 | 2 | 4 = 7.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8
    }

    public enum AssertionConditionType {
        IS_TRUE = 0,

        IS_FALSE = 1,

        IS_NULL = 2,

        IS_NOT_NULL = 3
    }

    [Flags]
    public enum CollectionAccessType {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// ModifyExistingContent | 4 gives 6, so UpdatedContent also carries the
        /// ModifyExistingContent bit.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }
}
