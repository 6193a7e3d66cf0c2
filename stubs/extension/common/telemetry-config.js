// Stand-in of the extension's telemetry settings: on, to the ingestion host the app accepts, with a stand-in key.
export const TELEMETRY_ENABLED = true;
export const ERROR_TELEMETRY_ENABLED = true;
export const POSTHOG_API_KEY = 'stand-in-key';
export const POSTHOG_HOST = 'https://t.ingest.example';
