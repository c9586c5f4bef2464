/*
 * Enumerations exchanged as plain values: failure codes for user operations, instant-message
 * errors and statuses, presence and media states, permissions, change kinds, contact attributes
 * and per-area capability flags. None declares explicit values. Each member's number is therefore
 * its position in the list, counting from zero, and the first member is what an unassigned field
 * of that type holds.
 */
namespace com.siemens.symphonia.ucc
{
    namespace enums
    {
        /// <summary>
        /// One code per user operation that can fail. Adding a member at the end keeps existing
        /// numbers, but inserting one shifts every later member.
        /// </summary>
        public enum ErrorCode
        {
            loginUserFailed,
            logoutUserFailed,
            setUserStatusFailed,
            subscribeFailed,
            unsubscribeFailed,
            setPermissionPreferenceFailed,
            setUserPreferenceReciprocateFailed,
            setUserNoteFailed,
            setLocationFailed,
            setTimezoneFailed
        };
        /// <summary>
        /// Send failures and send warnings are each split into unavailable and unknown causes,
        /// beside the session-level failures.
        /// </summary>
        public enum ImError
        {
            MsgSendError,
            SessionMsgError,
            NoSession,
            MsgSendWarningUnavailable,
            MsgSendWarningUnknown,
            MsgSendErrorUnavailable,
            MsgSendErrorUnknown
        };
        public enum ParticipantRole
        {
            /// <summary>
            /// Zero member, so a role that was never set reads as nodata rather than as presenter
            /// or attendee.
            /// </summary>
            nodata,
            presenter,
            attendee
        };
        /// <summary>
        /// Connection, login and session existence share one enum, so a single value reports only
        /// one of these at a time.
        /// </summary>
        public enum ImStatus
        {
            Connection,
            NoConnection,
            NoLogin,
            SessionYes,
            SessionNo,
            SessionAlreadyExists,
            SessionNotExists
        }
        public enum Modification
        {
            /// <summary>
            /// Default value, so an unassigned change marker reads as unchanged.
            /// </summary>
            unchanged,
            modified,
            added,
            removed
        };
        public enum Permission
        {
            unknown,
            accept,
            block,
            prompt
        };
        public enum MediaStatus
        {
            unknown,
            available,
            busy,
            offline
        };
        // The user's presence status
        public enum PresenceStatus
        {
            /// <summary>
            /// Zero member. LoginUserRequest treats unknown as having no initial status, so a
            /// request built with its parameterless constructor skips the presence change at login.
            /// </summary>
            unknown,
            offline,
            active,
            activeIdle,
            away,
            dnd,
            mobile,
            mobileAway,
            autoAway,
            meeting,
            beRightBack,
            busy,
            busyIdle
        };
        public enum ComposingStatus
        {
            Idle,
            Composing
        }
        /// <summary>
        /// Contact fields, running from identity and address through phone kinds to client-matter
        /// and custom slots. GroupId is zero and is the default.
        /// </summary>
        public enum BuddyAttr
        {
            GroupId,
            GroupName,
            Alias,
            BuildingNumber,
            City,
            CompanyName,
            CostLocation,
            CountryCode,
            DefaultAccountCode,
            Department,
            Description,
            DisplayName,
            Email,
            Email2,
            Email3,
            ImAddress,
            Gender,
            GivenName,
            HomeUrl,
            LastName,
            MiddleName,
            Notice,
            Office,
            Picture,
            PostalCode,
            RoomNumber,
            Salutation,
            StateOrProvince,
            Street,
            Title,
            Assistant,
            Business,
            Business2,
            BusinessFax,
            Callback,
            Car,
            CustomPhone,
            Company,
            Home,
            Home2,
            HomeFax,
            ISDN,
            Mobile,
            Other,
            OtherFax,
            Pager,
            Primary,
            Radio,
            Telex,
            TtyTdd,
            ClientMatterCode,
            ClientMatterCode1,
            ClientMatterCode2,
            ClientMatterCode3,
            ClientMatterCode4,
            ClientMatterCode5,
            Custom,
            Custom1,
            Custom2,
            Custom3,
            Custom4,
            Custom5
        }
        /// <summary>
        /// Capability flags, one enum per area, each with a single member.
        /// </summary>
        public enum CapabilitiesBuddy
        {
            /// Groups may contain subgroups.
            supportsGroupTrees
        }
        public enum CapabilitiesIM
        {
            supportsConferenrences
        }
        public enum CapabilitiesPresence
        {
            /// Permission settings for this system may have a value of prompt.
            prompting
        }
    }
}
