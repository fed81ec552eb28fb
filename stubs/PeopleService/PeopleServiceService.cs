// Stands in for the NuGet package Google.Apis.PeopleService.v1, which is not served here: the
// People API client with only the requests that src/ calls, on top of the served Google.Apis.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.PeopleService.v1.Data;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService : BaseClientService
    {
        public PeopleServiceService(BaseClientService.Initializer initializer) : base(initializer)
        {
            People = new PeopleResource(this);
            ContactGroups = new ContactGroupsResource(this);
            OtherContacts = new OtherContactsResource(this);
        }

        public override IList<string> Features => new string[0];
        public override string Name => "people";
        public override string BaseUri => BaseUriOverride ?? "https://people.googleapis.com/";
        public override string BasePath => "";

        public class Scope
        {
            public const string ContactsReadonly = "https://www.googleapis.com/auth/contacts.readonly";
            public const string ContactsOtherReadonly = "https://www.googleapis.com/auth/contacts.other.readonly";
        }

        public virtual PeopleResource People { get; }
        public virtual ContactGroupsResource ContactGroups { get; }
        public virtual OtherContactsResource OtherContacts { get; }
    }

    /// <summary>A GET of the People API whose parameters all go in the query.</summary>
    public abstract class PeopleServiceGetRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        /// <summary>
        /// Unlike the package's own request base, this registers none of the API-wide query
        /// parameters such as fields, key, prettyPrint or quotaUser. A request therefore sends only
        /// the parameters its subclass adds.
        /// </summary>
        protected PeopleServiceGetRequest(IClientService service) : base(service) { }

        public override string HttpMethod => "GET";

        protected void AddQueryParameter(string name)
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
        }
    }

    public class PeopleResource
    {
        public PeopleResource(IClientService service)
        {
            Connections = new ConnectionsResource(service);
        }

        public virtual ConnectionsResource Connections { get; }

        public class ConnectionsResource
        {
            private readonly IClientService _service;

            public ConnectionsResource(IClientService service) { _service = service; }

            public virtual ListRequest List(string resourceName) => new ListRequest(_service, resourceName);

            /// <summary>
            /// Unlike the package's request, this has no PageSize, sort order, sources or sync
            /// token. Each page is as long as the server chooses, and neither order nor sync can be
            /// asked for.
            /// </summary>
            public class ListRequest : PeopleServiceGetRequest<ListConnectionsResponse>
            {
                public ListRequest(IClientService service, string resourceName) : base(service)
                {
                    ResourceName = resourceName;
                    InitParameters();
                }

                [RequestParameter("resourceName", RequestParameterType.Path)]
                public virtual string ResourceName { get; private set; }

                [RequestParameter("personFields", RequestParameterType.Query)]
                public virtual string PersonFields { get; set; }

                [RequestParameter("pageToken", RequestParameterType.Query)]
                public virtual string PageToken { get; set; }

                public override string MethodName => "list";
                public override string RestPath => "v1/{+resourceName}/connections";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    RequestParameters.Add("resourceName", new Parameter { Name = "resourceName", IsRequired = true, ParameterType = "path", Pattern = @"^people/[^/]+$" });
                    AddQueryParameter("personFields");
                    AddQueryParameter("pageToken");
                }
            }
        }
    }

    public class ContactGroupsResource
    {
        private readonly IClientService _service;

        public ContactGroupsResource(IClientService service) { _service = service; }

        public virtual ListRequest List() => new ListRequest(_service);

        /// <summary>
        /// There is no GroupFields or PageSize here, unlike the package, so groups come with the
        /// server's default fields and page length.
        /// </summary>
        public class ListRequest : PeopleServiceGetRequest<ListContactGroupsResponse>
        {
            public ListRequest(IClientService service) : base(service) { InitParameters(); }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "v1/contactGroups";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddQueryParameter("pageToken");
            }
        }
    }

    public class OtherContactsResource
    {
        private readonly IClientService _service;

        public OtherContactsResource(IClientService service) { _service = service; }

        public virtual ListRequest List() => new ListRequest(_service);

        /// <summary>
        /// Like the connections request, this lacks the package's PageSize, Sources and sync-token
        /// members, leaving page length to the server.
        /// </summary>
        public class ListRequest : PeopleServiceGetRequest<ListOtherContactsResponse>
        {
            public ListRequest(IClientService service) : base(service) { InitParameters(); }

            [RequestParameter("readMask", RequestParameterType.Query)]
            public virtual string ReadMask { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "v1/otherContacts";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddQueryParameter("readMask");
                AddQueryParameter("pageToken");
            }
        }
    }
}
