/*
 * Carries CDN settings in the shape the JSON and XML serializers read and write, and maps them to
 * and from the CdnConfig model. Convert builds an AmazonCdn when Type is "aws" and throws
 * CdnConfigException for any other type; ConvertBack accepts only an AmazonCdn and fills in every
 * field again, including Type. The link expiration is held here as one string with an amount and a
 * unit separated by a space. Convert splits it and ConvertBack joins it again, so a round trip
 * keeps both parts as long as neither part contains a space.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Pulse.Services
{
    public class CdnConfigSettings
    {
        /// <summary>
        /// Type decides which model class Convert builds; only the exact, case-sensitive value
        /// "aws" is recognised.
        /// </summary>
        [JsonProperty("type")]
        [XmlElement("type")]
        public string Type;
        [JsonProperty("name")]
        [XmlElement("name")]
        public string Name;
        [JsonProperty("id"), XmlElement("id")]
        public string Id;
        [JsonProperty("disabled"), XmlElement("disabled")]
        public bool Disabled;
        [JsonProperty("forVideo")]
        [XmlElement("forVideo")]
        public bool ForVideo;
        [JsonProperty("forDocument")]
        [XmlElement("forDocument")]
        public bool ForDocument;
        [JsonProperty("s3BucketName")]
        [XmlElement("s3BucketName")]
        public string S3BucketName;
        [JsonProperty("awsSecretKey")]
        [XmlElement("awsSecretKey")]
        public string AwsSecretKey;
        [JsonProperty("awsAccessKey")]
        [XmlElement("awsAccessKey")]
        public string AwsAccessKey;
        [JsonProperty("cloudFrontDomainName")]
        [XmlElement("cloudFrontDomainName")]
        public string CloudFrontDomainName;
        [JsonProperty("cloudFrontPrivateKey")]
        [XmlElement("cloudFrontPrivateKey")]
        public string CloudFrontPrivateKey;
        [JsonProperty("cloudFrontKeyPairId")]
        [XmlElement("cloudFrontKeyPairId")]
        public string CloudFrontKeyPairId;
        /// <summary>
        /// This field has no XmlElement attribute, so XML serialization names its element after the
        /// field itself, CloudFrontLinkExpiration, while JSON uses cloudFrontLinkExpiration.
        /// </summary>
        [JsonProperty("cloudFrontLinkExpiration")]
        public string CloudFrontLinkExpiration;

        public CdnConfig Convert()
        {
            const string amazonCdn = "aws";
            if (Type == amazonCdn)
            {
                // Expects the amount and the unit separated by one space: "30 minutes" gives parts
                // ["30", "minutes"]. Only parts[0] and parts[1] are read, so "30  minutes" with
                // two spaces yields an empty unit. A value with no space throws
                // IndexOutOfRangeException, and a null value throws NullReferenceException.
                var parts = CloudFrontLinkExpiration.Split(' ');
                return new AmazonCdn
                {
                    Id = Id,
                    Name = Name,
                    Disabled = Disabled,
                    ForVideo = ForVideo,
                    ForDocument = ForDocument,
                    AwsAccessKey = AwsAccessKey,
                    AwsSecretKey = AwsSecretKey,
                    CloudFrontDomainName = CloudFrontDomainName,
                    S3BucketName = S3BucketName,
                    CloudFrontKeyPairId = CloudFrontKeyPairId,
                    CloudFrontPrivateKey = CloudFrontPrivateKey,
                    CloudFrontLinkExpirationAmount = parts[0],
                    CloudFrontLinkExpirationUnit = parts[1]
                };
            }
            // Reached for any Type other than "aws", including null; the message names both the
            // value received and the value expected.
            throw new CdnConfigException(string.Format("Type '{0}' is unknown.  Expected '{1}'.", Type, amazonCdn));
        }

        public static CdnConfigSettings ConvertBack(CdnConfig cdnConfig)
        {
            if (cdnConfig is AmazonCdn)
            {
                var amazonCdn = (AmazonCdn) cdnConfig;
                // Joins the amount and the unit with one space, the reverse of the split in
                // Convert: amount "30" and unit "minutes" become "30 minutes".
                var cloudFrontLinkExpiration = amazonCdn.CloudFrontLinkExpirationAmount + " " + amazonCdn.CloudFrontLinkExpirationUnit;
                return new CdnConfigSettings
                {
                    Id = amazonCdn.Id,
                    Name = amazonCdn.Name,
                    Disabled = amazonCdn.Disabled,
                    ForVideo = amazonCdn.ForVideo,
                    ForDocument = amazonCdn.ForDocument,
                    AwsAccessKey = amazonCdn.AwsAccessKey,
                    AwsSecretKey = amazonCdn.AwsSecretKey,
                    CloudFrontDomainName = amazonCdn.CloudFrontDomainName,
                    S3BucketName = amazonCdn.S3BucketName,
                    CloudFrontKeyPairId = amazonCdn.CloudFrontKeyPairId,
                    CloudFrontPrivateKey = amazonCdn.CloudFrontPrivateKey,
                    CloudFrontLinkExpiration = cloudFrontLinkExpiration,
                    Type = "aws"
                };
            }
            else
            {
                // Any other CdnConfig subtype ends up here. A null cdnConfig also fails the is
                // check, and GetType then throws NullReferenceException before this exception is
                // built.
                throw new CdnConfigException(string.Format("Type '{0}' is unknown.  Expected 'aws'.", cdnConfig.GetType()));
            }
        }
    }
}
