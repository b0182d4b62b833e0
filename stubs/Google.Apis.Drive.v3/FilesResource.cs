// Stands in for the Files resource of Google's Drive v3 .NET client library (Google.Apis.Drive.v3): the
// list/get/update/copy/delete requests on the served ClientServiceRequest<T>, the download through the served
// MediaDownloader (alt=media), and the resumable create/update uploads on the served ResumableUpload<File, File>.

using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using File = Google.Apis.Drive.v3.Data.File;
using FileList = Google.Apis.Drive.v3.Data.FileList;
using Stream = System.IO.Stream;

namespace Google.Apis.Drive.v3
{
    /// <summary>The "files" resource: makes the requests, which the caller then executes.</summary>
    public class FilesResource
    {
        private readonly IClientService service;

        public FilesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        public virtual GetRequest Get(string fileId)
        {
            return new GetRequest(service, fileId);
        }

        public virtual UpdateRequest Update(File body, string fileId)
        {
            return new UpdateRequest(service, body, fileId);
        }

        public virtual CopyRequest Copy(File body, string fileId)
        {
            return new CopyRequest(service, body, fileId);
        }

        public virtual DeleteRequest Delete(string fileId)
        {
            return new DeleteRequest(service, fileId);
        }

        /// <summary>A new file with content, sent as a resumable upload.</summary>
        public virtual CreateMediaUpload Create(File body, Stream stream, string contentType)
        {
            return new CreateMediaUpload(service, body, stream, contentType);
        }

        /// <summary>New content (and metadata) for an existing file, sent as a resumable upload.</summary>
        public virtual UpdateMediaUpload Update(File body, string fileId, Stream stream, string contentType)
        {
            return new UpdateMediaUpload(service, body, fileId, stream, contentType);
        }

        /// <summary>GET files: the files matching Q, a page at a time.</summary>
        public class ListRequest : DriveBaseServiceRequest<FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
            }

            [RequestParameter("q", RequestParameterType.Query)]
            public virtual string Q { get; set; }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "files";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("q", "query", false);
                AddParameter("pageSize", "query", false);
                AddParameter("pageToken", "query", false);
            }
        }

        /// <summary>GET files/{fileId}: the metadata, or with Download the content.</summary>
        public class GetRequest : DriveBaseServiceRequest<File>
        {
            public GetRequest(IClientService service, string fileId) : base(service)
            {
                FileId = fileId;
                MediaDownloader = new MediaDownloader(service);
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; private set; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "files/{fileId}";

            /// <summary>Downloads the content with this request's URI plus alt=media.</summary>
            public IMediaDownloader MediaDownloader { get; private set; }

            /// <summary>Downloads the content into the stream. A failed download does not throw: only the
            /// ProgressChanged event (status Failed) and DownloadWithStatus tell of it.</summary>
            public virtual void Download(Stream stream)
            {
                DownloadWithStatus(stream);
            }

            /// <summary>Downloads the content into the stream and returns the final progress.</summary>
            public virtual IDownloadProgress DownloadWithStatus(Stream stream)
            {
                ((MediaDownloader)MediaDownloader).Range = null;
                return MediaDownloader.Download(GenerateRequestUri(), stream);
            }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("fileId", "path", true);
            }
        }

        /// <summary>PATCH files/{fileId}: changes the metadata set in the body (unset fields stay).</summary>
        public class UpdateRequest : DriveBaseServiceRequest<File>
        {
            public UpdateRequest(IClientService service, File body, string fileId) : base(service)
            {
                Body = body;
                FileId = fileId;
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; private set; }

            private File Body { get; set; }

            public override string MethodName => "update";

            public override string HttpMethod => "PATCH";

            public override string RestPath => "files/{fileId}";

            protected override object GetBody()
            {
                return Body;
            }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("fileId", "path", true);
            }
        }

        /// <summary>POST files/{fileId}/copy: a copy named and placed as the body says.</summary>
        public class CopyRequest : DriveBaseServiceRequest<File>
        {
            public CopyRequest(IClientService service, File body, string fileId) : base(service)
            {
                Body = body;
                FileId = fileId;
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; private set; }

            private File Body { get; set; }

            public override string MethodName => "copy";

            public override string HttpMethod => "POST";

            public override string RestPath => "files/{fileId}/copy";

            protected override object GetBody()
            {
                return Body;
            }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("fileId", "path", true);
            }
        }

        /// <summary>DELETE files/{fileId}: deletes for good, skipping the trash.</summary>
        public class DeleteRequest : DriveBaseServiceRequest<string>
        {
            public DeleteRequest(IClientService service, string fileId) : base(service)
            {
                FileId = fileId;
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; private set; }

            public override string MethodName => "delete";

            public override string HttpMethod => "DELETE";

            public override string RestPath => "files/{fileId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("fileId", "path", true);
            }
        }

        /// <summary>POST upload/drive/v3/files?uploadType=resumable, then the content in chunks.</summary>
        public class CreateMediaUpload : ResumableUpload<File, File>
        {
            public CreateMediaUpload(IClientService service, File body, Stream stream, string contentType)
                : base(service, "/upload/drive/v3/files", "POST", stream, contentType)
            {
                Body = body;
            }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }
        }

        /// <summary>PATCH upload/drive/v3/files/{fileId}?uploadType=resumable, then the content in chunks.</summary>
        public class UpdateMediaUpload : ResumableUpload<File, File>
        {
            public UpdateMediaUpload(IClientService service, File body, string fileId, Stream stream, string contentType)
                : base(service, "/upload/drive/v3/files/{fileId}", "PATCH", stream, contentType)
            {
                Body = body;
                FileId = fileId;
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; set; }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }
        }
    }
}
