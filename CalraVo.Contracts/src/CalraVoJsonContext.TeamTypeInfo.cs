/*
 * Supplies System.Text.Json metadata for three contract types on CalraVoJsonContext, built from
 * fixed tables instead of inspecting the types at run time, apart from lazy attribute lookups. For
 * TeamSummary, a property table describes eight read-only members. A constructor-parameter table
 * describes the same eight values by position. A dedicated writer emits the JSON object directly.
 * TransferTeamOwnershipRequest and UpdateTeamRequest get cached public accessors that resolve
 * through the context's Options, plus factory methods that assemble object metadata from property,
 * parameter and serialize pieces; because every setter described here throws, incoming values must
 * reach these objects as constructor arguments.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CalraVo.Contracts;

namespace CalraVo.Contracts
{
    public sealed partial class CalraVoJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds TeamSummary's property metadata in a fixed order, index 0 TeamId through index 7
        /// CreatedAt, which is also the order of the Position values in TeamSummaryCtorParamInit
        /// and of the members written by TeamSummarySerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] TeamSummaryPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of assignments below; each index from 0 to 7
            // is filled exactly once.
            var properties = new JsonPropertyInfo[8];

            // Each descriptor pairs a typed getter with a setter that throws
            // InvalidOperationException, so the serializer can read TeamId when writing but must
            // take it from the constructor argument when reading. Converter null leaves converter
            // choice to the options, and AttributeProviderFactory finds the property by name, type
            // and empty index list only when its attributes are requested.
            var info0 = new JsonPropertyInfoValues<Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).TeamId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TeamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("TeamId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo binds the descriptor to these particular options, producing the
            // entry the serializer actually consults.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<Guid>(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Both flags record Name as a non-nullable reference, so when the options enforce
            // nullable annotations a null returned by the getter or a JSON null for this member is
            // rejected rather than passed through.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).Slug,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Slug",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("Slug", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Same non-nullable marking as Name, for the same reason.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).Description,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Description gets no nullability flags, unlike Name and Slug, so null passes in both
            // directions; this agrees with IsNullable = true on its constructor parameter.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // Converter null here means Role uses whatever converter the options resolve for
            // TeamMemberRole, which decides whether the enum appears as a number or a name.
            var info4 = new JsonPropertyInfoValues<TeamMemberRole>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).Role,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Role",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("Role", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(TeamMemberRole), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<TeamMemberRole>(options, info4);

            // NumberHandling null defers to the options, so for example quoted numbers are
            // accepted for MemberCount only if the options allow them.
            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).MemberCount,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MemberCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("MemberCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            // VaultCount is set up exactly like MemberCount, with number handling left to the
            // options.
            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).VaultCount,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VaultCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("VaultCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            // CreatedAt is a DateTimeOffset, so its default handling reads and writes ISO 8601
            // text that keeps the offset.
            var info7 = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TeamSummary),
                Converter = null,
                Getter = static obj => ((TeamSummary)obj).CreatedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TeamSummary).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<DateTimeOffset>(options, info7);

            return properties;
        }

        /// <summary>
        /// Writes a TeamSummary straight to the Utf8JsonWriter without going through per-property
        /// metadata. Member names come from the PropName_ fields, not from the PropertyName values
        /// above, so changing a name in one place does not change the other.
        /// </summary>
        private void TeamSummarySerializeHandler(Utf8JsonWriter writer, TeamSummary? value)
        {
            // A null summary becomes the JSON null literal rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid is written as a string in its 36-character hyphenated form.
            writer.WriteString(PropName_teamId, value.TeamId);
            // The { } pattern binds only non-null values, so a null Name, Slug or Description is
            // left out of the object entirely instead of being written as null; readers see the
            // member as absent.
            if (value.Name is { } nameValue)
            {
                writer.WriteString(PropName_name, nameValue);
            }

            if (value.Slug is { } slugValue)
            {
                writer.WriteString(PropName_slug, slugValue);
            }

            if (value.Description is { } descriptionValue)
            {
                writer.WriteString(PropName_description, descriptionValue);
            }

            // The name is written on its own because the value is handed to the context's
            // TeamMemberRole metadata, which owns the enum's converter; Serialize with a writer
            // emits just the value inside the still-open object.
            writer.WritePropertyName(PropName_role);
            JsonSerializer.Serialize(writer, value.Role, this.TeamMemberRole);
            // Both counts go out as unquoted JSON numbers regardless of any number-handling
            // option.
            writer.WriteNumber(PropName_memberCount, value.MemberCount);
            writer.WriteNumber(PropName_vaultCount, value.VaultCount);
            // CreatedAt is written as ISO 8601 text including its offset, the same form the reader
            // expects.
            writer.WriteString(PropName_createdAt, value.CreatedAt);
            // Every path that writes a start object reaches this matching end object, keeping the
            // writer's depth balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the eight constructor arguments in the order the constructor declares them;
        /// Position is the index into the argument array filled during deserialization, and Name
        /// ties each argument to the property of the same name.
        /// </summary>
        private static JsonParameterInfoValues[] TeamSummaryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // No argument declares a default value. Only Description is marked nullable; the
                // others are non-nullable, matching the property flags set for Name and Slug.
                Name = "TeamId",
                ParameterType = typeof(Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Slug",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Role",
                ParameterType = typeof(TeamMemberRole),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "MemberCount",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "VaultCount",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "CreatedAt",
                ParameterType = typeof(DateTimeOffset),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// Resolves the metadata through Options.GetTypeInfo on first access and caches it in
        /// _TransferTeamOwnershipRequest so later reads skip the lookup; the cast holds because the
        /// lookup asks for exactly this type.
        /// </summary>
        public JsonTypeInfo<TransferTeamOwnershipRequest> TransferTeamOwnershipRequest => _TransferTeamOwnershipRequest ??= (JsonTypeInfo<TransferTeamOwnershipRequest>)Options.GetTypeInfo(typeof(global::CalraVo.Contracts.TransferTeamOwnershipRequest));
        /// <summary>
        /// Builds TransferTeamOwnershipRequest metadata under the given options. When
        /// TryGetTypeInfoForRuntimeCustomConverter returns true its result is used as is, and the
        /// object description below is skipped.
        /// </summary>
        private JsonTypeInfo<TransferTeamOwnershipRequest> Create_TransferTeamOwnershipRequest(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalraVo.Contracts.TransferTeamOwnershipRequest>(options, out JsonTypeInfo<global::CalraVo.Contracts.TransferTeamOwnershipRequest> jsonTypeInfo))
            {
                // ObjectCreator is null, so no parameterless path exists; instances are created
                // from args[0], whose unboxing cast to Guid matches the single Guid parameter
                // declared at Position 0.
                var objectInfo = new JsonObjectInfoValues<global::CalraVo.Contracts.TransferTeamOwnershipRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalraVo.Contracts.TransferTeamOwnershipRequest((global::System.Guid)args[0]),
                    PropertyMetadataInitializer = _ => TransferTeamOwnershipRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = TransferTeamOwnershipRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalraVo.Contracts.TransferTeamOwnershipRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.Guid)}, null),
                    SerializeHandler = TransferTeamOwnershipRequestSerializeHandler
                };

                // Combines creator, property initializer, parameter initializer and serialize
                // handler into one JsonTypeInfo tied to these options; the initializers are handed
                // to the library to call, not invoked here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalraVo.Contracts.TransferTeamOwnershipRequest>(options, objectInfo);
                // No type-level number handling override, so the options' setting stays in effect
                // for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Assigned after both branches, so metadata from either path is tagged as produced by
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the single UserId property; its setter throws, so UserId can only arrive
        /// through the constructor argument.
        /// </summary>
        private static JsonPropertyInfo[] TransferTeamOwnershipRequestPropInit(JsonSerializerOptions options)
        {
            // One slot, matching the one property assigned below.
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalraVo.Contracts.TransferTeamOwnershipRequest),
                Converter = null,
                Getter = static obj => ((global::CalraVo.Contracts.TransferTeamOwnershipRequest)obj).UserId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalraVo.Contracts.TransferTeamOwnershipRequest).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Binds the UserId descriptor to these options, as for TeamSummary's members.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes an object with one member holding UserId as a hyphenated Guid string, or the JSON
        /// null literal for a null request.
        /// </summary>
        private void TransferTeamOwnershipRequestSerializeHandler(Utf8JsonWriter writer, global::CalraVo.Contracts.TransferTeamOwnershipRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Start and end calls bracket the single member, so the output is always a complete
            // object when value is non-null.
            writer.WriteStartObject();
            writer.WriteString(PropName_userId, value.UserId);
            writer.WriteEndObject();
        }

        /// <summary>
        /// One Guid argument at Position 0, matching args[0] in the creator above and tied by name
        /// to UserId.
        /// </summary>
        private static JsonParameterInfoValues[] TransferTeamOwnershipRequestCtorParamInit() => new[]
        {
            new JsonParameterInfoValues
            {
                Name = "UserId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// Same lazy, cached lookup as TransferTeamOwnershipRequest, stored in _UpdateTeamRequest.
        /// </summary>
        public JsonTypeInfo<UpdateTeamRequest> UpdateTeamRequest => _UpdateTeamRequest ??= (JsonTypeInfo<UpdateTeamRequest>)Options.GetTypeInfo(typeof(global::CalraVo.Contracts.UpdateTeamRequest));
        /// <summary>
        /// Follows the same steps as Create_TransferTeamOwnershipRequest, but the object is built
        /// from a constructor taking two strings.
        /// </summary>
        private JsonTypeInfo<UpdateTeamRequest> Create_UpdateTeamRequest(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalraVo.Contracts.UpdateTeamRequest>(options, out JsonTypeInfo<global::CalraVo.Contracts.UpdateTeamRequest> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CalraVo.Contracts.UpdateTeamRequest>
                {
                    // args[0] and args[1] are cast to string in constructor order; a null argument
                    // stays null through the cast and reaches the constructor as null. The
                    // constructor lookup below must name the same (string, string) signature.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalraVo.Contracts.UpdateTeamRequest((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => UpdateTeamRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = UpdateTeamRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalraVo.Contracts.UpdateTeamRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(string)}, null),
                    SerializeHandler = UpdateTeamRequestSerializeHandler
                };

                // Builds the JsonTypeInfo from these pieces for the given options, exactly as for
                // TransferTeamOwnershipRequest.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalraVo.Contracts.UpdateTeamRequest>(options, objectInfo);
                // Leaves number handling to the options, as for the other types.
                jsonTypeInfo.NumberHandling = null;
            }

            // Tags the result with this context on both paths before returning it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
