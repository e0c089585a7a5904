/*
 * Reads JSON bodies into LC3RemoteCommand with DataContractJsonSerializer and checks how the
 * action string and the send_data type map to enum values, and how each action param object is
 * filled from its JSON object. Each test builds a body, reads it with Read and asserts on the
 * result; nothing is shared between tests.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;
using static LC3AWSAccess.LC3RemoteCommandReceiver;

namespace LC3AWSAccess.Tests
{
    // The message body read as LC3RemoteCommandReceiver.Start reads it.
    public class LC3RemoteCommandTests
    {
        static LC3RemoteCommand Read(string singleQuotedJson)
        {
            // Single quotes become double quotes so bodies can be written without escapes; a test
            // body therefore cannot hold a literal apostrophe.
            byte[] body = Encoding.UTF8.GetBytes(singleQuotedJson.Replace('\'', '"'));
            using (MemoryStream jsonStream = new MemoryStream(body))
            {
                return (LC3RemoteCommand)new DataContractJsonSerializer(typeof(LC3RemoteCommand)).ReadObject(jsonStream);
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive: an unlisted action ('reboot'), a differently cased
        /// one ('Stop_Rec') or a JSON null all give UNKNOWN.
        /// </summary>
        [Theory]
        [InlineData("'start_liveview'", "START_LIVEVIEW")]
        [InlineData("'stop_liveview'", "STOP_LIVEVIEW")]
        [InlineData("'start_monitoring'", "START_MONITORING")]
        [InlineData("'stop_monitoring'", "STOP_MONITORING")]
        [InlineData("'exec_manual_capture'", "EXEC_MANUAL_CAPTURE")]
        [InlineData("'stop_rec'", "STOP_REC")]
        [InlineData("'request_register_app'", "REQUEST_REGHISTER_APP")]
        [InlineData("'send_data'", "SEND_DATA")]
        [InlineData("'device_signin'", "DEVICE_SIGNIN")]
        [InlineData("null", "UNKNOWN")]
        [InlineData("'reboot'", "UNKNOWN")]
        [InlineData("'Stop_Rec'", "UNKNOWN")]
        public void ActionTypeFollowsTheActionString(string action, string expected)
        {
            // The action argument is spliced in as raw JSON, so the null case yields a JSON null
            // rather than the string "null".
            Assert.Equal(expected, Read("{'action':" + action + ",'camera_no':1}").ActionType.ToString());
        }

        [Fact]
        public void EachActionParamIsFilledFromItsObject()
        {
            // All four param objects are given in one body, though the action is start_liveview,
            // to show that each is filled no matter which action is named.
            LC3RemoteCommand command = Read(
                "{'action':'start_liveview','app_id':'app-7','request_time':'2026-12-14T10:00:00','camera_no':3," +
                "'action_param_start_liveview':{'view_size_w':640,'view_size_h':480,'oneshot':true,'view_span_ms':500,'liveview_time_ms':10000}," +
                "'action_param_request_register_app':{'name':'phone','platform':'ios','register':true}," +
                "'action_param_send_data':{'id':'d-1','type':'sound'}," +
                "'action_param_device_signin':{'platform':'android','sns_endpoint_arn':'arn:aws:sns:ap-northeast-1:1:app/x'}}");

            Assert.Equal("app-7", command.app_id);
            // request_time stays the string as sent, with no zone added and no parsing applied.
            Assert.Equal("2026-12-14T10:00:00", command.request_time);
            Assert.Equal(3, command.camera_no);
            Assert.Equal(640, command.action_param_start_liveview.view_size_w);
            Assert.Equal(480, command.action_param_start_liveview.view_size_h);
            Assert.True(command.action_param_start_liveview.oneshot);
            Assert.Equal(500, command.action_param_start_liveview.view_span_ms);
            Assert.Equal(10000, command.action_param_start_liveview.liveview_time_ms);
            Assert.Equal("phone", command.action_param_request_register_app.name);
            Assert.Equal("ios", command.action_param_request_register_app.platform);
            Assert.True(command.action_param_request_register_app.register);
            Assert.Equal("d-1", command.action_param_send_data.id);
            Assert.Equal("sound", command.action_param_send_data.type);
            Assert.Equal("android", command.action_param_device_signin.platform);
            Assert.Equal("arn:aws:sns:ap-northeast-1:1:app/x", command.action_param_device_signin.sns_endpoint_arn);
        }

        [Theory]
        [InlineData("'sound'", "SOUND")]
        [InlineData("null", "UNKNOWN")]
        [InlineData("'video'", "UNKNOWN")]
        [InlineData("'Sound'", "UNKNOWN")]
        public void DataTypeIsSoundOnlyForSound(string type, string expected)
        {
            // As above, type is raw JSON; only the exact lowercase 'sound' maps to SOUND.
            LC3RemoteCommand command = Read("{'action':'send_data','action_param_send_data':{'id':'d-1','type':" + type + "}}");

            Assert.Equal(expected, command.action_param_send_data.DataType.ToString());
        }
    }
}
